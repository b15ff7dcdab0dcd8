/*
 * Builds the server's SQLite schema. A single static method runs a CREATE TABLE IF NOT EXISTS
 * statement for each table on the connection it is given. It then adds later columns to the
 * milestone tables with ALTER TABLE statements whose errors are discarded. Every statement is
 * guarded by IF NOT EXISTS or an empty catch, so the method can run against a new file or an
 * existing database without touching existing rows. Most money amounts are kept in TEXT columns,
 * flags in INTEGER 0/1 columns and timestamps in TEXT columns. No statement declares a foreign
 * key, so the database does not check the id columns that link tables.
 */
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Serilog;
using System.ComponentModel.Design;
using System.IO;
using System.Management;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{

    /// <summary>
    /// Runs the statements strictly in order. The ALTER TABLE statements for MemberMilestoneAwards
    /// must stay after that table's CREATE TABLE. On a new database the table would not yet exist,
    /// the ALTER would fail inside its empty catch, and the baseline columns would be missing. An
    /// exception from any ExecuteNonQuery outside a try block ends the method, and the statements
    /// after it are not run.
    /// </summary>
    private static void CreateTables(SqliteConnection conn)
    {
        // CREATE TABLE IF NOT EXISTS leaves an existing table exactly as it is, so a column added
        // to one of these statements reaches new databases only; existing ones need an ALTER TABLE
        // like those further down. Number is UNIQUE NOT NULL, so inserting a second computer with
        // the same number raises a constraint error. FirewallEnabled has no default and reads NULL
        // when an insert omits it.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Computers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Number INTEGER UNIQUE NOT NULL,
                Name TEXT NOT NULL, IpAddress TEXT DEFAULT '', BoundIp TEXT DEFAULT '',
                DeviceType INTEGER DEFAULT 0, RatePerHour TEXT DEFAULT '5000',
                IsDisabled INTEGER DEFAULT 0, IsReserved INTEGER DEFAULT 0, IsOutOfOrder INTEGER DEFAULT 0,
                MacAddress TEXT DEFAULT '', FirewallEnabled INTEGER, NetworkProfile TEXT DEFAULT '');");

        // Username is UNIQUE across all rows, including those with IsDeleted = 1, so a
        // soft-deleted employee's username cannot be taken by a new row while the old row exists.
        // A row inserted without the access columns gets CanAccessAdmin = 1 and every other Can*
        // flag 0. The voidable limits default to the text '-1', not a number.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Employees (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT UNIQUE NOT NULL,
                PasswordHash TEXT NOT NULL, Name TEXT NOT NULL, Phone TEXT DEFAULT '',
                IsActive INTEGER DEFAULT 1, IsDeleted INTEGER DEFAULT 0,
                IsFullAccess INTEGER DEFAULT 0,
                CanAccessClient INTEGER DEFAULT 0, CanAccessAdmin INTEGER DEFAULT 1,
                CanAccessServer INTEGER DEFAULT 0, CanManageUserGroups INTEGER DEFAULT 0,
                CanUseClientFree INTEGER DEFAULT 0, CreatedAt TEXT NOT NULL DEFAULT '',
                Permissions TEXT DEFAULT '',
                GroupId INTEGER NULL,
                MaxVoidableSessionAmount TEXT DEFAULT '-1',
                MaxVoidableProductAmount TEXT DEFAULT '-1');");

        // Soft-deleted through IsDeleted rather than removed, so Employees.GroupId values pointing
        // here keep resolving to a row.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS EmployeeGroups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Permissions TEXT DEFAULT '',
                IsDeleted INTEGER DEFAULT 0);");

        // Discount percentages are whole INTEGER values, unlike the TEXT money columns elsewhere.
        // Nothing in the schema limits IsDefault = 1 to a single row, so any one-default rule has
        // to be kept by the code that writes this table.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS UserGroups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                SessionDiscountPercent INTEGER DEFAULT 0,
                ProductDiscountPercent INTEGER DEFAULT 0,
                AllowedDeviceTypes TEXT DEFAULT '', IsDefault INTEGER DEFAULT 0,
                MaxSimultaneousSessions INTEGER DEFAULT 1,
                MaxActiveOffers INTEGER DEFAULT 1,
                ExcludeFromMilestones INTEGER DEFAULT 0,
                HideLogoutButton INTEGER DEFAULT 0);");

        // Balance, TotalSpent, CreditLimit, MaxDebt, TimeBalance and BonusBalance are TEXT, so
        // arithmetic on them in SQL relies on SQLite's text-to-number conversion. UserGroupId
        // defaults to 1 and points at UserGroups row 1 without any check that such a row exists.
        // Username uniqueness also covers guest and soft-deleted members.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Members (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Username TEXT UNIQUE NOT NULL,
                PasswordHash TEXT NOT NULL, FullName TEXT DEFAULT '', Phone TEXT DEFAULT '',
                Balance TEXT DEFAULT '0', TotalSpent TEXT DEFAULT '0',
                Type INTEGER DEFAULT 0, UserGroupId INTEGER DEFAULT 1,
                CreditLimit TEXT DEFAULT '0',
                CreatedAt TEXT NOT NULL DEFAULT '', LastLogin TEXT, LastLogout TEXT,
                IsActive INTEGER DEFAULT 1, IsLocked INTEGER DEFAULT 0,
                IsFirstLogin INTEGER DEFAULT 0, NeedsPasswordReset INTEGER DEFAULT 0,
                NeedsProfileUpdate INTEGER DEFAULT 0,
                Notes TEXT DEFAULT '', TotalMinutesUsed INTEGER DEFAULT 0, MaxDebt TEXT DEFAULT '0',
                TimeBalance TEXT DEFAULT '0',
                IsGuest INTEGER DEFAULT 0,
                IsDeleted INTEGER DEFAULT 0,
                BonusBalance TEXT DEFAULT '0',
                BirthDate TEXT NULL,
                MouseSpeed INTEGER DEFAULT 10);");

        // Both ComputerId and ComputerNumber are stored, so a session row keeps its computer
        // number even if the Computers row later changes. MemberId may be NULL, and MemberName
        // then defaults to 'Guest'. EndTime and DatePaid stay NULL until written. InitialSeconds
        // defaults to -1 rather than 0, which lets a stored 0 be told apart from a value that was
        // never set.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Sessions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, ComputerId INTEGER NOT NULL,
                ComputerNumber INTEGER NOT NULL, MemberId INTEGER, MemberName TEXT DEFAULT 'Guest',
                Type INTEGER NOT NULL, Status INTEGER DEFAULT 0, StartTime TEXT NOT NULL DEFAULT '',
                EndTime TEXT, AllocatedMinutes INTEGER DEFAULT 0, UsedMinutes INTEGER DEFAULT 0,
                RatePerHour TEXT DEFAULT '0', TotalCost TEXT DEFAULT '0',
                ProductsCost TEXT DEFAULT '0', IsPaid INTEGER DEFAULT 0, DatePaid TEXT,
                PaymentMethod INTEGER DEFAULT 0, EmployeeId INTEGER,
                CarryOverCost TEXT DEFAULT '0',
                CarryOverSeconds INTEGER DEFAULT 0,
                PlayerCount INT DEFAULT 1,
                IsVoid INTEGER DEFAULT 0,
                IsHidden INTEGER DEFAULT 0,
                InitialSeconds INTEGER DEFAULT -1,
                CreditedAmount TEXT DEFAULT '0',
                BalanceExtendedSeconds INTEGER DEFAULT 0,
                UserSessionId INTEGER,
                MemberOfferId INTEGER,
                PaidByEmployeeId INTEGER, PaidByName TEXT DEFAULT '',
                StartedByName TEXT DEFAULT '', VoidedByName TEXT DEFAULT '',
                PricingProfileId INTEGER DEFAULT NULL,
                StartFee TEXT DEFAULT '0',
                TaxAmount TEXT DEFAULT '0',
                BonusAmountUsed TEXT DEFAULT '0',
                DiscountAmountApplied TEXT DEFAULT '0',
                ActualUsedTimeCost TEXT DEFAULT '0');");

        // Id is INTEGER PRIMARY KEY without AUTOINCREMENT. When an insert omits Id, SQLite assigns
        // one more than the current largest rowid, so after the highest row is deleted its id can
        // be handed out again. Explicit ids are also accepted. Colours are stored as hex strings,
        // and a resolution or refresh rate of 0 is the default for unset.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Rates (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL,
                DeviceType INTEGER DEFAULT 0,
                HasClient INTEGER DEFAULT 1, BadgeColor TEXT DEFAULT '#1A1730',
                TextColor TEXT DEFAULT '#6E8BFF', SortOrder INTEGER DEFAULT 0,
                IsBuiltIn INTEGER DEFAULT 0,
                MinPlayers INT DEFAULT 1, MaxPlayers INT DEFAULT 1,
                PricingProfileId INTEGER DEFAULT NULL,
                SecurityProfileId INTEGER DEFAULT NULL,
                ResolutionWidth INT DEFAULT 0, ResolutionHeight INT DEFAULT 0,
                RefreshRate INT DEFAULT 0);");

        // ParentId links to another row of this table but is unchecked and nullable, so the
        // database does not enforce the shape of the group tree.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS ProductGroups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                ParentId INTEGER, SortOrder INTEGER DEFAULT 0);");

        // GroupId holds one group, while CategoryIds packs several ids into a single TEXT column
        // that SQL cannot join on directly. Price and CostPrice are TEXT amounts. Stock is an
        // INTEGER count.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Products (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                Price TEXT DEFAULT '0', CostPrice TEXT DEFAULT '0',
                Category TEXT DEFAULT '', GroupId INTEGER,
                Stock INTEGER DEFAULT 0, IsActive INTEGER DEFAULT 1,
                AllowClientOrder INTEGER DEFAULT 0,
                ImagePath TEXT DEFAULT '',
                LastReportedStock INTEGER DEFAULT 0, Delta INTEGER DEFAULT 0,
                CategoryIds TEXT DEFAULT '', TrackStock INTEGER DEFAULT 1);");

        // ProductName, UnitPrice and CostPrice are copied onto each line, so a line keeps its
        // values after the product changes. TotalPrice is stored rather than computed: a line with
        // Quantity 3 and UnitPrice '2000' holds whatever TotalPrice was written, and the database
        // does not check that it equals '6000'.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS SessionProducts (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, SessionId INTEGER NOT NULL,
                ProductId INTEGER, ProductName TEXT NOT NULL, Quantity INTEGER DEFAULT 1,
                UnitPrice TEXT DEFAULT '0', CostPrice TEXT DEFAULT '0',
                TotalPrice TEXT DEFAULT '0', AddedAt TEXT NOT NULL DEFAULT '',
                IsPaid INTEGER DEFAULT 0, IsVoid INTEGER DEFAULT 0,
                PaymentMethodId INTEGER DEFAULT 0,
                PaidByEmployeeId INTEGER, PaidByName TEXT DEFAULT '',
                AddedByName TEXT DEFAULT '',
                UserSessionId INTEGER NULL,
                TaxAmount TEXT DEFAULT '0',
                PaidAt TEXT NULL,
                BalanceDeducted TEXT DEFAULT '0',
                BonusDeducted TEXT DEFAULT '0');");

        // Status is an INTEGER code defaulting to 0. SessionId and MemberId are nullable, while
        // ComputerNumber and ProductId are required.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS ProductRequests (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, ComputerNumber INTEGER NOT NULL,
                SessionId INTEGER, MemberId INTEGER, MemberName TEXT DEFAULT '',
                ProductId INTEGER NOT NULL, ProductName TEXT NOT NULL,
                Quantity INTEGER DEFAULT 1, UnitPrice TEXT DEFAULT '0',
                Status INTEGER DEFAULT 0, DeductFromBalance INTEGER DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT '');");

        // ParentId is an unchecked nullable link to another category, with the same tree rules as
        // ProductGroups.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS AppCategories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                ParentId INTEGER, SortOrder INTEGER DEFAULT 0, IsActive INTEGER DEFAULT 1,
                IsSidebar INTEGER DEFAULT 0);");

        // ExePath is the only required column besides Name. Like Products, CategoryIds packs
        // several ids into one TEXT column next to the single CategoryId.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Applications (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                CategoryId INTEGER, Description TEXT DEFAULT '', ImagePath TEXT DEFAULT '',
                ExePath TEXT NOT NULL, WorkingDir TEXT DEFAULT '', LaunchParams TEXT DEFAULT '',
                IsEnabled INTEGER DEFAULT 1, DisableSecurity INTEGER DEFAULT 0,
                SortOrder INTEGER DEFAULT 0,
                CategoryIds TEXT DEFAULT '',
                AppType INTEGER DEFAULT 0,
                ImageChecksum TEXT DEFAULT '',
                AllowLeaderboard INTEGER DEFAULT 1);");

        // DurationSeconds is stored, not derived from LaunchTime and ExitTime. ExitTime may be
        // NULL, in which case DurationSeconds keeps its default of 0 unless written.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS AppPlayLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL, MemberUsername TEXT NOT NULL,
                AppId INTEGER NOT NULL, AppName TEXT NOT NULL,
                ComputerNumber INTEGER DEFAULT 0,
                LaunchTime TEXT NOT NULL DEFAULT '',
                ExitTime TEXT,
                DurationSeconds INTEGER DEFAULT 0);");

        // StartTime and EndTime are TEXT, so SQL comparisons between them are string comparisons.
        // These follow time order only if every stored value uses a format that sorts that way.
        // ComputerNumbers is a TEXT list stored beside the single ComputerId and ComputerNumber.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Bookings (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, CustomerName TEXT NOT NULL,
                Phone TEXT DEFAULT '', ComputerId INTEGER, ComputerNumber INTEGER DEFAULT 0,
                StartTime TEXT NOT NULL DEFAULT '', EndTime TEXT NOT NULL DEFAULT '',
                AmountPaid TEXT DEFAULT '0', Status INTEGER DEFAULT 0,
                Notes TEXT DEFAULT '', CreatedByEmployeeId INTEGER,
                CreatedAt TEXT NOT NULL DEFAULT '', ReminderSent INTEGER DEFAULT 0,
                ComputerNumbers TEXT DEFAULT '',
                CreatedByName TEXT DEFAULT '',
                EditedByName TEXT DEFAULT '',
                EditedAt TEXT NULL);");

        // BookingId links to Bookings without a constraint, so log rows outlive a deleted booking.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS BookingLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                BookingId INTEGER NOT NULL,
                EmployeeName TEXT DEFAULT '',
                ActionType TEXT DEFAULT '',
                Details TEXT DEFAULT '',
                Timestamp TEXT NOT NULL DEFAULT '');");

        // DateTime is NOT NULL with no default, so every insert must supply it or fail. IsPaid
        // defaults to 1 here, while most other IsPaid columns default to 0. UserBalance and
        // PaymentMethod stay NULL when omitted.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS ActivityLogs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DateTime TEXT NOT NULL,
                EmployeeId INTEGER, EmployeeName TEXT DEFAULT '',
                MemberId INTEGER, MemberUsername TEXT DEFAULT '',
                ComputerNumber INTEGER DEFAULT 0, IpAddress TEXT DEFAULT '',
                LogType INTEGER DEFAULT 0,
                Action TEXT NOT NULL, Details TEXT DEFAULT '', Note TEXT,
                IsFinancial INTEGER DEFAULT 0,
                Cost TEXT DEFAULT '0',
                UserBalance TEXT,
                ProductId INTEGER, ProductCount INTEGER,
                PaymentMethod INTEGER,
                IsPaid INTEGER DEFAULT 1,
                PaidDateTime TEXT,
                IsVoid INTEGER DEFAULT 0);");

        // The amounts are TEXT, so ORDER BY on them sorts as strings unless cast. For example,
        // '900' sorts after '1000' because '9' > '1'. SUM still converts the text to numbers.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS FinancialTransactions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SessionId INTEGER, MemberId INTEGER, MemberName TEXT DEFAULT '',
                ComputerNumber INTEGER DEFAULT 0,
                TotalAmount TEXT DEFAULT '0',
                ProductsCost TEXT DEFAULT '0',
                TotalPaid TEXT DEFAULT '0',
                PaymentMethod INTEGER DEFAULT 0,
                IsPaid INTEGER DEFAULT 0, IsVoid INTEGER DEFAULT 0,
                EmployeeId INTEGER, EmployeeName TEXT DEFAULT '',
                DateTimeAdded TEXT NOT NULL DEFAULT '', DateTimePaid TEXT, Note TEXT,
                BalanceDeducted TEXT DEFAULT '0',
                BonusDeducted TEXT DEFAULT '0',
                TimeBalanceDeducted TEXT DEFAULT '0');");

        // Holds counts only: the number of active sessions and connected clients at each
        // SnapshotTime.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS TrafficSnapshots (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, SnapshotTime TEXT NOT NULL DEFAULT '',
                ActiveSessions INTEGER DEFAULT 0, ConnectedClients INTEGER DEFAULT 0);");

        // DiscountAmount is INTEGER here, unlike the TEXT amounts in the newer offer tables.
        // ValidFrom and ValidTo may be NULL.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Offers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                Description TEXT DEFAULT '', Type INTEGER DEFAULT 0,
                DiscountPercent INTEGER DEFAULT 0, DiscountAmount INTEGER DEFAULT 0,
                FreeMinutes INTEGER DEFAULT 0, ValidFrom TEXT, ValidTo TEXT,
                AppliesToSessions INTEGER DEFAULT 1, AppliesToProducts INTEGER DEFAULT 0,
                AllowedDeviceTypes TEXT DEFAULT '', IsActive INTEGER DEFAULT 1);");

        // Notes are soft-deleted with IsDeleted. CreatedByName is stored next to the employee id.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MemberNotes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, MemberId INTEGER NOT NULL,
                Note TEXT NOT NULL, CreatedByEmployeeId INTEGER,
                CreatedByName TEXT DEFAULT '', CreatedAt TEXT NOT NULL DEFAULT '',
                IsDeleted INTEGER DEFAULT 0);");

        // ProfileJson defaults to '{}', an empty JSON object, so a row inserted without it still
        // holds parseable JSON.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS SecurityProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                ProfileJson TEXT NOT NULL DEFAULT '{}',
                IsDefault INTEGER DEFAULT 0);");

        // Key is the primary key, so each setting has exactly one row. Value is NOT NULL without a
        // default, so an insert must always give a value.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT NOT NULL);");

        // IsDeleteProtected and FullAccessOnly are 0/1 flags. BankAccount may be NULL.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS PaymentMethods (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL,
                Type INTEGER DEFAULT 0, BankAccount TEXT,
                IsActive INTEGER DEFAULT 1, IsDeleteProtected INTEGER DEFAULT 0,
                FullAccessOnly INTEGER DEFAULT 0);");

        // ClosedAt stays NULL until written. Sessions, SessionProducts and MemberTimeCredits carry
        // a UserSessionId that refers to these rows without a constraint.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS UserSessions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL,
                Status INTEGER DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT '',
                ClosedAt TEXT);");

        // PercentValue is REAL while AmountValue, Price and MaxCoverAmount are TEXT. Nothing in
        // the schema keeps SoldCount at or below MaxSoldCount; that limit is left to the code that
        // sells packages.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS OfferPackages (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL, Description TEXT DEFAULT '',
                Type INTEGER DEFAULT 0,
                AmountValue TEXT DEFAULT '0', PercentValue REAL DEFAULT 0,
                AppliesToSessions INTEGER DEFAULT 1, AppliesToProducts INTEGER DEFAULT 0,
                IsStackable INTEGER DEFAULT 0, Priority INTEGER DEFAULT 50,
                MaxSoldCount INTEGER DEFAULT 0, SoldCount INTEGER DEFAULT 0,
                MaxDays INTEGER DEFAULT 0,
                AllowDynamicStartDate INTEGER DEFAULT 0, AllowDynamicEndDate INTEGER DEFAULT 0,
                AvailableFrom TEXT, AvailableTo TEXT,
                DeviceTypeRestriction TEXT DEFAULT '',
                IsBirthdayOffer INTEGER DEFAULT 0,
                RecurringInterval INTEGER DEFAULT 0,
                AllowPayLater INTEGER DEFAULT 0,
                Price TEXT DEFAULT '0',
                MaxCoverAmount TEXT DEFAULT '0',
                IsActive INTEGER DEFAULT 1, CreatedAt TEXT NOT NULL DEFAULT '',
                CashbackBonusAppliesToSessions INTEGER DEFAULT 1,
                CashbackBonusAppliesToProducts INTEGER DEFAULT 0);");

        // PaymentMethodId defaults to -1, not 0. BonusAppliesToSessions and BonusAppliesToProducts
        // default to NULL, unlike the 1 and 0 defaults of the matching OfferPackages columns, so
        // NULL is a third state distinct from a stored 0. OfferPackageName is copied from the
        // package.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MemberOffers (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL, OfferPackageId INTEGER NOT NULL,
                OfferPackageName TEXT NOT NULL,
                OfferType INTEGER DEFAULT 0,
                BonusRemaining TEXT DEFAULT '0',
                StartDate TEXT, EndDate TEXT,
                Status INTEGER DEFAULT 0, AssignedAt TEXT NOT NULL DEFAULT '',
                ConsumedAt TEXT, PaymentMethodId INTEGER DEFAULT -1,
                AssignedByEmployeeId INTEGER,
                VoidedByEmployeeId INTEGER, VoidedAt TEXT,
                SourceCashbackMemberOfferId INTEGER,
                IsPaid INTEGER NOT NULL DEFAULT 0,
                PaidBy TEXT NOT NULL DEFAULT '',
                PaidAt TEXT NULL,
                VoidedBy TEXT NOT NULL DEFAULT '',
                AssignedPrice TEXT NOT NULL DEFAULT '',
                NextRenewalAt TEXT NULL,
                CoverRemaining TEXT NULL,
                BonusAppliesToSessions INTEGER DEFAULT NULL,
                BonusAppliesToProducts INTEGER DEFAULT NULL);");

        // IsRepeatable and AllowedUserGroupIds appear here and in the ALTER statements below, so
        // new tables get them now and older tables get them later. RewardOfferPackageId is NOT
        // NULL with no default and must be supplied.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MilestoneConfigs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL, Description TEXT DEFAULT '',
                Metric INTEGER DEFAULT 0,
                ThresholdValue INTEGER DEFAULT 0,
                RewardOfferPackageId INTEGER NOT NULL,
                IsActive INTEGER DEFAULT 1,
                IsRepeatable INTEGER DEFAULT 0,
                AllowedUserGroupIds TEXT DEFAULT '');");

        // Both member ids and the package id are required. ProcessedAt and ProcessedByEmployeeId
        // stay NULL until written.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS GiftRequests (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FromMemberId INTEGER NOT NULL, ToMemberId INTEGER NOT NULL,
                OfferPackageId INTEGER NOT NULL, OfferPackageName TEXT NOT NULL,
                Status INTEGER DEFAULT 0,
                RequestedAt TEXT NOT NULL DEFAULT '',
                ProcessedAt TEXT, ProcessedByEmployeeId INTEGER,
                RejectionReason TEXT DEFAULT '');");

        // Rates such as BaseRatePerHour and StartFee are TEXT amounts. Block, grace and rounding
        // settings are INTEGER values defaulting to 0.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS PricingProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                BaseRatePerHour TEXT DEFAULT '0',
                ExtraPlayerRatePerHour TEXT DEFAULT '0',
                StartFee TEXT DEFAULT '0',
                MinimumTimeCost TEXT DEFAULT '0',
                BillingBlockMinutes INTEGER DEFAULT 0,
                GracePeriodSeconds INTEGER DEFAULT 0,
                RoundingUnit INTEGER DEFAULT 0,
                RoundingDirection INTEGER DEFAULT 0,
                CarryInThreshold TEXT DEFAULT '0',
                CarryInDiscountPct INTEGER DEFAULT 0,
                IsDefault INTEGER DEFAULT 0,
                BaseRateIncludedPlayers INTEGER DEFAULT 1,
                PrepaidBillForUsedTime INTEGER DEFAULT 0);");

        // The default StartMinute 0 and EndMinute 1440 span a whole day in minutes (24 × 60 =
        // 1440). PricingProfileId is required but not checked against PricingProfiles.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS PricingTimeRules (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                PricingProfileId INTEGER NOT NULL,
                Label TEXT DEFAULT '',
                DaysOfWeek INTEGER DEFAULT 127,
                StartMinute INTEGER DEFAULT 0,
                EndMinute INTEGER DEFAULT 1440,
                RatePerHour TEXT DEFAULT '0',
                SortOrder INTEGER DEFAULT 0);");

        // Amount is a TEXT value. DeviceTypeIds packs several ids into one TEXT column.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS DailyCapRules (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL DEFAULT '',
                Amount TEXT DEFAULT '0',
                DeviceTypeIds TEXT DEFAULT '');");

        // ExpiresAt may be NULL. Body defaults to an empty string, so only Title must be given.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS News (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Title TEXT NOT NULL,
                Body TEXT NOT NULL DEFAULT '',
                IsActive INTEGER DEFAULT 1,
                CreatedAt TEXT NOT NULL DEFAULT '',
                ExpiresAt TEXT);");

        // DeviceId is UNIQUE, so registering the same device twice fails unless the insert handles
        // the conflict. The Last* columns are nullable.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS AdminDevices (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DeviceId TEXT NOT NULL UNIQUE,
                Label TEXT NOT NULL DEFAULT '',
                AllowedComputers TEXT NOT NULL DEFAULT '',
                LastSeenAt TEXT, LastIp TEXT, LastEmployee TEXT);");

        // Every column except the ids and timestamps is NOT NULL with a default, so partial
        // inserts succeed. Amount and AmountUsed are separate TEXT values, and the database does
        // not keep AmountUsed at or below Amount.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MemberTimeCredits (
                Id              INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId        INTEGER NOT NULL,
                Amount          TEXT    NOT NULL DEFAULT '0',
                AmountUsed      TEXT    NOT NULL DEFAULT '0',
                IsPaid          INTEGER NOT NULL DEFAULT 0,
                AddedAt         TEXT    NOT NULL DEFAULT '',
                PaidAt          TEXT    NULL,
                MarkedAsPaidBy  TEXT    NOT NULL DEFAULT '',
                IsVoided        INTEGER NOT NULL DEFAULT 0,
                VoidedAt        TEXT    NULL,
                VoidedBy        TEXT    NOT NULL DEFAULT '',
                Notes           TEXT    NOT NULL DEFAULT '',
                PaymentMethodId INTEGER NULL,
                UserSessionId   INTEGER NULL,
                AddedByName     TEXT    NOT NULL DEFAULT '',
                BalanceDeducted     TEXT NOT NULL DEFAULT '0',
                BonusDeducted       TEXT NOT NULL DEFAULT '0',
                TimeBalanceDeducted TEXT NOT NULL DEFAULT '0');");

        // Every column is NOT NULL with a default, so a log row can be inserted with only the
        // fields that matter for its Action.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MemberOfferLogs (
                Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberOfferId INTEGER NOT NULL DEFAULT 0,
                MemberId      INTEGER NOT NULL DEFAULT 0,
                Action        TEXT    NOT NULL DEFAULT '',
                Amount        TEXT    NOT NULL DEFAULT '0',
                Note          TEXT    NOT NULL DEFAULT '',
                CreatedAt     TEXT    NOT NULL DEFAULT '');");

        // Missing is stored, not computed from StockAtReport and CountedQty. Timestamp has no
        // default and must be supplied.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS StockReports (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Timestamp TEXT NOT NULL,
                EmployeeId INTEGER NOT NULL,
                EmployeeName TEXT NOT NULL DEFAULT '',
                ProductId INTEGER NOT NULL,
                ProductName TEXT NOT NULL DEFAULT '',
                StockAtReport INTEGER NOT NULL DEFAULT 0,
                CountedQty INTEGER NOT NULL DEFAULT 0,
                Missing INTEGER NOT NULL DEFAULT 0);");

        // UNIQUE(MemberId, MilestoneConfigId) allows at most one row per member and milestone. A
        // second insert for the same pair raises a constraint error, so a repeated award can only
        // change the existing row.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS MemberMilestoneAwards (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL,
                MilestoneConfigId INTEGER NOT NULL,
                AwardedAt TEXT NOT NULL DEFAULT '',
                AwardCount INTEGER NOT NULL DEFAULT 1,
                UNIQUE(MemberId, MilestoneConfigId));");

        // SQLite rejects ADD COLUMN for a column that already exists with an error, which the
        // empty catch discards. On a new database, where the CREATE above already has the column,
        // the statement changes nothing; on an older table without it, the column is added. Any
        // other error from the statement is discarded the same way.
        try { conn.ExecuteNonQuery("ALTER TABLE MilestoneConfigs ADD COLUMN IsRepeatable INTEGER DEFAULT 0"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE MilestoneConfigs ADD COLUMN AllowedUserGroupIds TEXT DEFAULT ''"); } catch { }
        // When ADD COLUMN has a default, SQLite fills existing rows with it, so older award rows
        // read AwardCount 1.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberMilestoneAwards ADD COLUMN AwardCount INTEGER DEFAULT 1"); } catch { }
        // BaselineSpent is absent from the CREATE statement, so every database gets it only
        // through this ALTER. It is REAL, unlike the TEXT amounts elsewhere, and existing rows
        // read NULL because no default is given.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberMilestoneAwards ADD COLUMN BaselineSpent REAL"); } catch { }
        // BaselineMinutes likewise exists only through this ALTER, and existing rows read NULL.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberMilestoneAwards ADD COLUMN BaselineMinutes INTEGER"); } catch { }

        // MemberId is the primary key, so each member has at most one dismissal row. Inserting
        // again for the same member fails unless the insert replaces the old row.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS DismissedDebtors (
                MemberId INTEGER PRIMARY KEY,
                DismissedAt TEXT NOT NULL DEFAULT '');");

        // Keyed by MemberId, so only one logout record per member can exist, holding a single
        // ComputerNumber and LoggedOutAt.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS TrackedLogouts (
                MemberId INTEGER PRIMARY KEY,
                ComputerNumber INTEGER NOT NULL,
                LoggedOutAt TEXT NOT NULL DEFAULT '');");

        // Status is TEXT defaulting to 'Pending', unlike the INTEGER status codes elsewhere.
        // SQLite's default '=' comparison is case-sensitive, so queries must match the stored
        // spelling exactly.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS GameWishes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL,
                MemberName TEXT NOT NULL DEFAULT '',
                GameName TEXT NOT NULL DEFAULT '',
                Notes TEXT NULL,
                RequestedAt TEXT NOT NULL DEFAULT '',
                Status TEXT NOT NULL DEFAULT 'Pending');");

        // Status is again TEXT defaulting to 'Pending', with the same case-sensitive matching.
        // ComputerNumber is required and holds a single computer, unlike the ComputerNumbers list
        // in Bookings.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS ClientBookingRequests (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MemberId INTEGER NOT NULL,
                MemberName TEXT NOT NULL DEFAULT '',
                ComputerNumber INTEGER NOT NULL,
                StartTime TEXT NOT NULL DEFAULT '',
                EndTime TEXT NOT NULL DEFAULT '',
                Notes TEXT NULL,
                RequestedAt TEXT NOT NULL DEFAULT '',
                Status TEXT NOT NULL DEFAULT 'Pending',
                AdminNote TEXT NULL);");

        // Name is UNIQUE. IncludeFiles defaults to '*' and MaxSizeMb to 16. Empty-string defaults
        // stand for unset paths and filters.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS PersonalFileConfigs (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL UNIQUE,
                IsActive INTEGER DEFAULT 1,
                Type INTEGER DEFAULT 0,
                Directory TEXT DEFAULT '',
                SyncEverything INTEGER DEFAULT 1,
                IncludeFiles TEXT DEFAULT '*',
                IncludeFolders TEXT DEFAULT '',
                ExcludeFiles TEXT DEFAULT '',
                IncludeSubfolders INTEGER DEFAULT 1,
                DeleteLocalAtLogout INTEGER DEFAULT 1,
                KeyPath TEXT DEFAULT '',
                ValueName TEXT DEFAULT '',
                MaxSizeMb INTEGER DEFAULT 16,
                GuestDefaultPath TEXT DEFAULT '');");
        // ── Expenses tables ───────────────────────────────────────
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS ExpenseCategories (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL DEFAULT '',
                IsActive INTEGER NOT NULL DEFAULT 1,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT '');");

        // CategoryId defaults to 0, an id no AUTOINCREMENT category can receive since those start
        // at 1. CategoryName is stored beside it, so an expense keeps its category's name. Amount
        // is TEXT, and voiding sets IsVoided rather than deleting the row.
        conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS Expenses (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ExpenseDate TEXT NOT NULL DEFAULT '',
                CategoryId INTEGER NOT NULL DEFAULT 0,
                CategoryName TEXT NOT NULL DEFAULT '',
                Description TEXT NOT NULL DEFAULT '',
                Amount TEXT NOT NULL DEFAULT '0',
                IsRecurring INTEGER NOT NULL DEFAULT 0,
                SubmittedByEmployeeId INTEGER NULL,
                SubmittedByName TEXT NOT NULL DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT '',
                EditedByName TEXT NOT NULL DEFAULT '',
                EditedAt TEXT NULL,
                IsVoided INTEGER NOT NULL DEFAULT 0,
                VoidedAt TEXT NULL,
                VoidedBy TEXT NOT NULL DEFAULT '');");
    }
}
