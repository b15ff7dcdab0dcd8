/*
 * Brings an existing SQLite database up to the current schema, runs one-time data fixes, seeds
 * starter rows, and provides connection, password-hash and admin-device helpers. RunMigrations
 * works on a connection it is given: column additions and repeatable fixes run on every call,
 * while the one-time fixes each check a flag row in Settings first and write that row only after
 * their work. SeedData fills empty tables and inserts fixed rows that conflict-ignoring inserts
 * skip on later runs. Open gives every caller its own connection with a lock-wait timeout, which
 * GetConnection and GetAdminDevices both use.
 */
using System.Runtime.Versioning;
using Rennetor.Shared.Helpers;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ================================================================
    // RunMigrations — ترتيب الـ try/catch يهم:
    // أي ALTER TABLE خارج try/catch → exception تطير من الدالة
    // ================================================================
    private static void RunMigrations(SqliteConnection conn)
    {
        // ---- محاولات ALTER TABLE (لها فشل مقصود إذا column موجود) ----
        // كل ALTER داخل try/catch فردي: لو column موجود بالفعل ما يوقفش البقية
        try { conn.ExecuteNonQuery("ALTER TABLE ClientBookingRequests ADD COLUMN ComputerNumbers TEXT NOT NULL DEFAULT ''"); } catch { }
        // SQLite rejects adding a column that already exists, so on every start after the first
        // these statements throw and the empty catch moves on; a missing table is skipped the same
        // way.
        try { conn.ExecuteNonQuery("ALTER TABLE PersonalFileConfigs ADD COLUMN GuestDefaultPath TEXT DEFAULT ''"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE PersonalFileConfigs ADD COLUMN SyncEverything INTEGER DEFAULT 1"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE PersonalFileConfigs ADD COLUMN IncludeFolders TEXT DEFAULT ''"); } catch { }
        // Clears SyncEverything for configs whose IncludeFiles, once trimmed, is a real list
        // rather than '*' or empty; for example '*.sav' gives 0, while '*' or NULL keeps the
        // column's current value. It runs on every start but only ever writes 0, so repeating it
        // changes nothing further.
        try { conn.ExecuteNonQuery("UPDATE PersonalFileConfigs SET SyncEverything = 0 WHERE TRIM(COALESCE(IncludeFiles,'')) NOT IN ('*','')"); } catch { }
        // إعادة تسمية تلقائية: أي قاعدة فيها 'Card' تتحول لـ 'POS' (idempotent)
        conn.ExecuteNonQuery("UPDATE PaymentMethods SET Name='POS' WHERE Name='Card';");
        // طرق الدفع الافتراضية من النوع 1 و 3 محمية من الحذف
        conn.ExecuteNonQuery("UPDATE PaymentMethods SET IsDeleteProtected=1 WHERE Type IN (1,3) AND Id<=4;");
        // Unlike the two PaymentMethods updates above, this addition is wrapped, so only those
        // updates can stop the method if the table or its columns are missing.
        try { conn.ExecuteNonQuery("ALTER TABLE PaymentMethods ADD COLUMN FullAccessOnly INTEGER DEFAULT 0"); } catch { }

        // ---- تأكيد وجود تصنيف Sidebar الافتراضي ----
        conn.ExecuteNonQuery("INSERT INTO AppCategories (Name,ParentId,SortOrder,IsActive,IsSidebar)\r\n                SELECT 'Sidebar', NULL, -1, 1, 1\r\n                WHERE NOT EXISTS (SELECT 1 FROM AppCategories WHERE IsSidebar=1);");

        // ---- Migration لمرة واحدة: توحيد القيمة الافتراضية لسرعة الماوس ----
        // الأعضاء اللي عندهم 5 يتحولوا لـ 10. هذه الـ migration تشتغل مرة واحدة فقط (بدلالة Setting flag).
        using (var _c = conn.CreateCommand())
        {
            // ExecuteScalar returns null when no Settings row has this key, so only the flag's
            // presence matters and its stored value is never read.
            _c.CommandText = "SELECT Value FROM Settings WHERE Key='MouseSpeedDefaultFixed'";
            if (_c.ExecuteScalar() == null)
            {
                // Only the exact value 5 is changed; any other speed a member chose is left alone,
                // and a rerun after a crash finds no 5s left to change.
                conn.ExecuteNonQuery("UPDATE Members SET MouseSpeed=10 WHERE MouseSpeed=5;");
                // The flag is written after the update, so a failure inside the update leaves the
                // flag unset and the fix is tried again on the next start.
                conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key,Value) VALUES('MouseSpeedDefaultFixed','1');");
            }
        }

        // ---- ROUND CLEANUP MIGRATION (v1) ----
        using (var _c = conn.CreateCommand())
        {
            // Gates the rounding of the three member balance columns, which hold amounts as text.
            _c.CommandText = "SELECT Value FROM Settings WHERE Key='BalanceRoundCleanup_v1'";
            if (_c.ExecuteScalar() == null)
            {
                // Each value goes text to REAL, is rounded to four decimals, and is stored back as
                // text; for example '12.345678' becomes '12.3457'. Each column is caught on its
                // own so one failure does not block the other two.
                try { conn.ExecuteNonQuery("UPDATE Members SET Balance      = CAST(ROUND(CAST(Balance      AS REAL), 4) AS TEXT);"); } catch { }
                try { conn.ExecuteNonQuery("UPDATE Members SET BonusBalance = CAST(ROUND(CAST(BonusBalance AS REAL), 4) AS TEXT);"); } catch { }
                try { conn.ExecuteNonQuery("UPDATE Members SET TimeBalance  = CAST(ROUND(CAST(TimeBalance  AS REAL), 4) AS TEXT);"); } catch { }
                // The flag is set even if some of the three updates failed, so a failed column is
                // not retried on later starts.
                conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key,Value) VALUES('BalanceRoundCleanup_v1','1');");
            }
        }

        // ---- ActivityLog MemberUsername backfill (v1) ----
        using (var _c = conn.CreateCommand())
        {
            // Gates a one-time copy of member usernames into the activity log.
            _c.CommandText = "SELECT Value FROM Settings WHERE Key='ActivityLogMemberUsernameFix_v1'";
            if (_c.ExecuteScalar() == null)
            {
                // The correlated subquery looks up each log row's member; a MemberId with no
                // matching member gets '' through COALESCE, and rows with a NULL MemberId are not
                // touched.
                conn.ExecuteNonQuery(@"UPDATE ActivityLogs
                        SET MemberUsername = COALESCE(
                            (SELECT m.Username FROM Members m WHERE m.Id = ActivityLogs.MemberId), '')
                        WHERE MemberId IS NOT NULL;");
                // Marks the backfill done, so rows logged later are not rewritten by this step.
                conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key,Value) VALUES('ActivityLogMemberUsernameFix_v1','1');");
            }
        }

        // Taken once so every cleanup statement writes the same value; the round-trip "o" format
        // of a local DateTime includes the local offset.
        string nowIso = DateTime.Now.ToString("o");
        // Placeholder timestamps stored as '0' or as an empty string are replaced with the current
        // time. This list has no flag and runs on every start, but only rows still holding a
        // placeholder match.
        string[] cleanup = {
            $"UPDATE Employees          SET CreatedAt     = '{nowIso}' WHERE CreatedAt     = '0' OR CreatedAt     = '';",
            $"UPDATE Members            SET CreatedAt     = '{nowIso}' WHERE CreatedAt     = '0' OR CreatedAt     = '';",
            $"UPDATE Sessions           SET StartTime     = '{nowIso}' WHERE StartTime     = '0' OR StartTime     = '';",
            $"UPDATE SessionProducts    SET AddedAt       = '{nowIso}' WHERE AddedAt       = '0' OR AddedAt       = '';",
            $"UPDATE ProductRequests    SET CreatedAt     = '{nowIso}' WHERE CreatedAt     = '0' OR CreatedAt     = '';",
            $"UPDATE Bookings           SET StartTime     = '{nowIso}' WHERE StartTime     = '0' OR StartTime     = '';",
            $"UPDATE Bookings           SET EndTime       = '{nowIso}' WHERE EndTime       = '0' OR EndTime       = '';",
            $"UPDATE Bookings           SET CreatedAt     = '{nowIso}' WHERE CreatedAt     = '0' OR CreatedAt     = '';",
            $"UPDATE BookingLogs        SET Timestamp     = '{nowIso}' WHERE Timestamp     = '0' OR Timestamp     = '';",
            $"UPDATE ActivityLogs       SET DateTime      = '{nowIso}' WHERE DateTime      = '0' OR DateTime      = '';",
            $"UPDATE FinancialTransactions SET DateTimeAdded = '{nowIso}' WHERE DateTimeAdded = '0' OR DateTimeAdded = '';",
            $"UPDATE TrafficSnapshots   SET SnapshotTime  = '{nowIso}' WHERE SnapshotTime  = '0' OR SnapshotTime  = '';"
        };
        // Each statement has its own try, so a table or column that does not exist skips only its
        // own statement.
        foreach (var q in cleanup) { try { conn.ExecuteNonQuery(q); } catch { } }

        // ---- BOOKING DATETIME OFFSET MIGRATION (v1) ----
        using (var _c = conn.CreateCommand()) {
            // Gates the one-time addition of a UTC offset to booking timestamps that were stored
            // without one.
            _c.CommandText = "SELECT Value FROM Settings WHERE Key='BookingDtOffsetFix_v1'";
            if (_c.ExecuteScalar() == null) {
                // "zzz" gives the offset in force at this moment, such as "+02:00", and that
                // single value is appended to every matching row whatever its date.
                var offset = DateTime.Now.ToString("zzz");
                // الصفوف القديمة طولها 27 حرف (النمط "yyyy-MM-ddTHH:mm:ss.fffffff" بدون ±HH:mm).
                // نضيف الـ offset المحلي لكل صف طوله 27 بالظبط.
                try {
                    // Appending six characters makes a 27-character value 33 long, so the LENGTH
                    // filter cannot match the same row twice.
                    using var c1 = conn.CreateCommand();
                    c1.CommandText = "UPDATE Bookings SET StartTime = StartTime || @off WHERE LENGTH(StartTime) = 27";
                    c1.Parameters.AddWithValue("@off", offset); c1.ExecuteNonQuery();
                } catch { }
                // EndTime gets the same change in a separate try, so a failure on StartTime does
                // not stop it.
                try {
                    using var c2 = conn.CreateCommand();
                    c2.CommandText = "UPDATE Bookings SET EndTime = EndTime || @off WHERE LENGTH(EndTime) = 27";
                    c2.Parameters.AddWithValue("@off", offset); c2.ExecuteNonQuery();
                } catch { }
                // EditedAt is optional, so rows where it is NULL are skipped.
                try {
                    using var c3 = conn.CreateCommand();
                    c3.CommandText = "UPDATE Bookings SET EditedAt = EditedAt || @off WHERE EditedAt IS NOT NULL AND LENGTH(EditedAt) = 27";
                    c3.Parameters.AddWithValue("@off", offset); c3.ExecuteNonQuery();
                } catch { }
                // Written after all three updates, whether or not they succeeded, so this
                // migration is not attempted again.
                conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key,Value) VALUES('BookingDtOffsetFix_v1','1');");
            }
        }

        // SessionProducts
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN PaidAt TEXT NULL;"); } catch { }
        // VoidedAt and PaidAt are nullable text, so existing product lines start with no timestamp
        // in either column.
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN VoidedAt TEXT NULL;"); } catch { }
        // Like the other amount columns, discount amounts are text with a '0' default, matching
        // how Members stores balances.
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN DiscountApplied TEXT DEFAULT '0';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN DiscountOfferId INTEGER NULL;"); } catch { }

        // UserGroups
        try { conn.ExecuteNonQuery("ALTER TABLE UserGroups ADD COLUMN IsSystem INTEGER DEFAULT 0;"); } catch { }
        // Not wrapped in a try, so a missing IsDefault column throws out of RunMigrations.
        // COALESCE treats a NULL IsSystem as 0, so only unflagged default groups are promoted.
        conn.ExecuteNonQuery("UPDATE UserGroups SET IsSystem=1 WHERE IsDefault=1 AND COALESCE(IsSystem,0)=0;");
        try { conn.ExecuteNonQuery("ALTER TABLE UserGroups ADD COLUMN ExcludeFromMilestones INTEGER DEFAULT 0;"); } catch { }
        // Only the system group named 'Guest' is excluded from milestones, and only while its flag
        // is still 0 or NULL.
        conn.ExecuteNonQuery("UPDATE UserGroups SET ExcludeFromMilestones=1 WHERE IsSystem=1 AND Name='Guest' AND COALESCE(ExcludeFromMilestones,0)=0;");
        // Existing groups get 0, so the logout button stays visible for them until someone changes
        // it.
        try { conn.ExecuteNonQuery("ALTER TABLE UserGroups ADD COLUMN HideLogoutButton INTEGER DEFAULT 0;"); } catch { }

        // Members — Client UI appearance & privacy settings
        try { conn.ExecuteNonQuery("ALTER TABLE Members ADD COLUMN LeaderboardOptOut INTEGER DEFAULT 0;"); } catch { }
        // AccentColor is nullable with no default, so existing members start with NULL.
        try { conn.ExecuteNonQuery("ALTER TABLE Members ADD COLUMN AccentColor TEXT NULL;"); } catch { }
        // ملاحظات الجلسة
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN Notes TEXT DEFAULT '';"); } catch { }
        // Session amounts are text with a '0' default, and extended time is a whole number of
        // seconds.
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN CreditedAmount TEXT DEFAULT '0';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN ActualUsedTimeCost TEXT DEFAULT '0';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN BalanceExtendedSeconds INTEGER DEFAULT 0;"); } catch { }
        // Nullable, so existing sessions start with no void time.
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN VoidedAt TEXT NULL;"); } catch { }
        // MemberTimeCredits — تفصيل الخصم لكل مصدر (موحد مع FinancialTransactions)
        try { conn.ExecuteNonQuery("ALTER TABLE MemberTimeCredits ADD COLUMN BalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // These three columns split a time credit's deduction by balance source, the same split
        // added to FinancialTransactions and SessionProducts below.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberTimeCredits ADD COLUMN BonusDeducted TEXT DEFAULT '0';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE MemberTimeCredits ADD COLUMN TimeBalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // باقات الاشتراك
        try { conn.ExecuteNonQuery("ALTER TABLE OfferPackages ADD COLUMN MaxCoverAmount TEXT DEFAULT '0';"); } catch { }
        // CoverRemaining defaults to NULL, while MaxCoverAmount on packages defaults to '0', so
        // existing subscriptions start with no value in this column.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberOffers ADD COLUMN CoverRemaining TEXT NULL;"); } catch { }
        // New package columns give existing packages cashback bonus on sessions (1) but not on
        // products (0).
        try { conn.ExecuteNonQuery("ALTER TABLE OfferPackages ADD COLUMN CashbackBonusAppliesToSessions INTEGER DEFAULT 1;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE OfferPackages ADD COLUMN CashbackBonusAppliesToProducts INTEGER DEFAULT 0;"); } catch { }

        // With a NULL default, existing subscriptions have no value of their own here, unlike the
        // package columns above that default to 1 and 0.
        try { conn.ExecuteNonQuery("ALTER TABLE MemberOffers ADD COLUMN BonusAppliesToSessions INTEGER DEFAULT NULL;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE MemberOffers ADD COLUMN BonusAppliesToProducts INTEGER DEFAULT NULL;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE MemberOffers ADD COLUMN BalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // Both visibility flags default to 1, so existing products remain shown in both places.
        try { conn.ExecuteNonQuery("ALTER TABLE Products ADD COLUMN ShowInAdmin INTEGER DEFAULT 1;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Products ADD COLUMN ShowInClient INTEGER DEFAULT 1;"); } catch { }
        // Applications
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN SidebarImagePath TEXT DEFAULT '';"); } catch { }
        // The text columns added to Applications default to '', so existing rows hold an empty
        // string rather than NULL.
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN SidebarImageChecksum TEXT DEFAULT '';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN LaunchUri TEXT DEFAULT '';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN ProcessName TEXT DEFAULT '';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN AltExePaths TEXT DEFAULT '';"); } catch { }
        // SecurityProfileId is nullable, so existing applications start with no profile.
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN SecurityProfileId INTEGER NULL;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN AllowExclusiveFullscreen INTEGER DEFAULT 0;"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE Applications ADD COLUMN SuspendShellOnLaunch INTEGER DEFAULT 0;"); } catch { }
        // Existing members start with 0 here.
        try { conn.ExecuteNonQuery("ALTER TABLE Members ADD COLUMN RulesAccepted INTEGER DEFAULT 0;"); } catch { }
        // OfferPackages — running total of cashback actually paid out to this package
        try { conn.ExecuteNonQuery("ALTER TABLE OfferPackages ADD COLUMN TotalCashbackGiven REAL DEFAULT 0;"); } catch { }
        // MemberOffers — running total of cashback actually paid out for this subscription
        try { conn.ExecuteNonQuery("ALTER TABLE MemberOffers ADD COLUMN MemberCashbackGiven REAL DEFAULT 0;"); } catch { }
        // FinancialTransactions — نفس تفصيل الخصم الموحّد كالجلسات (BalanceDeducted/BonusDeducted/TimeBalanceDeducted)
        try { conn.ExecuteNonQuery("ALTER TABLE FinancialTransactions ADD COLUMN BalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // Gives financial transactions the same text-valued, '0'-defaulted deduction split as
        // MemberTimeCredits.
        try { conn.ExecuteNonQuery("ALTER TABLE FinancialTransactions ADD COLUMN BonusDeducted TEXT DEFAULT '0';"); } catch { }
        try { conn.ExecuteNonQuery("ALTER TABLE FinancialTransactions ADD COLUMN TimeBalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // SessionProducts — لتوثيق تفصيل الخصم لكل حقل رصيد على حدة
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN BalanceDeducted TEXT DEFAULT '0';"); } catch { }
        // Product lines get only the balance and bonus parts of the split, with no time-balance
        // column.
        try { conn.ExecuteNonQuery("ALTER TABLE SessionProducts ADD COLUMN BonusDeducted TEXT DEFAULT '0';"); } catch { }
        // Sessions — حالة تسوية خصم الوقت
        try { conn.ExecuteNonQuery("ALTER TABLE Sessions ADD COLUMN TimeCreditResolved INTEGER DEFAULT 0;"); } catch { }
        // Members — legacy password format flag
        try { conn.ExecuteNonQuery("ALTER TABLE Members ADD COLUMN LegacyPasswordFormat INTEGER DEFAULT 0;"); } catch { }

        // ---- الفئات الافتراضية للمصاريف (مرة واحدة) ----
        using (var _c = conn.CreateCommand())
        {
            // Gates the one-time seeding of the default expense categories.
            _c.CommandText = "SELECT Value FROM Settings WHERE Key='ExpenseCategorySeed_v1'";
            if (_c.ExecuteScalar() == null)
            {
                // Twelve names are inserted in array order.
                var seeds = new[] {
    "Rent","Utilities / Bills","Internet","Salaries","PC Repair / Parts",
    "Controller Repair","Peripherals","Cleaning & Supplies",
    "Software / Licenses","Taxes & Fees","Marketing","Other"
};
                // One timestamp shared by every seeded category.
                var now = DateTime.Now.ToString("o");
                for (int i = 0; i < seeds.Length; i++)
                {
                    using var c = conn.CreateCommand();
                    c.CommandText = @"INSERT INTO ExpenseCategories (Name,IsActive,SortOrder,CreatedAt)
                            VALUES(@n,1,@s,@c)";
                    c.Parameters.AddWithValue("@n", seeds[i]);
                    // SortOrder is (index + 1) * 10, giving 10 for "Rent" through 120 for "Other",
                    // with gaps of ten between neighbours.
                    c.Parameters.AddWithValue("@s", (i + 1) * 10);
                    c.Parameters.AddWithValue("@c", now);
                    // A failing insert is skipped and the rest continue; the flag below is still
                    // set, so a skipped category is not retried.
                    try { c.ExecuteNonQuery(); } catch { }
                }
                conn.ExecuteNonQuery("INSERT OR REPLACE INTO Settings (Key,Value) VALUES('ExpenseCategorySeed_v1','1');");
            }
        }
    }

    /// <summary>
    /// Fills a new database with starter data: fixed-key rows through INSERT OR IGNORE, and the
    /// other tables only while they are still empty.
    /// </summary>
    private void SeedData(SqliteConnection conn)
    {
        // The stored password is the hex SHA-256 form produced by HashPassword, not the plain
        // text.
        var h = HashPassword("admin");
        // INSERT OR IGNORE drops the row when it breaks a constraint, so where a uniqueness
        // constraint covers Username a rerun keeps the existing admin and its current password.
        conn.ExecuteNonQuery($@"INSERT OR IGNORE INTO Employees
                (Username,PasswordHash,Name,Phone,IsActive,IsDeleted,IsFullAccess,
                 CanAccessClient,CanAccessAdmin,CanAccessServer,CanManageUserGroups,CanUseClientFree,CreatedAt)
                VALUES ('admin','{h}','Main Admin','',1,0,1,1,1,1,1,1,'{DateTime.Now:o}');");
        // Group Id 1 is set explicitly because the demo member below refers to UserGroupId 1.
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO UserGroups
                (Id,Name,SessionDiscountPercent,ProductDiscountPercent,AllowedDeviceTypes,IsDefault,IsSystem)
                VALUES (1,'Member',0,0,'',1,1);");
        // Runs before the guest member insert below, which sets UserGroupId to 2 directly.
        EnsureGuestUserGroup();
        // حساب الضيف الافتراضي
        conn.ExecuteNonQuery($@"INSERT OR IGNORE INTO Members
                (Username,PasswordHash,FullName,Phone,Balance,TotalSpent,Type,UserGroupId,CreatedAt,IsActive,IsGuest,IsFirstLogin,NeedsPasswordReset,NeedsProfileUpdate,Notes)
                VALUES ('guestsales','','Guest Sales','',0,0,0,2,'{DateTime.Now:o}',1,1,0,0,0,'');");
        // SQLite returns COUNT(*) as a long; the ?? 0L guard covers a null result before the
        // unboxing cast.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Rates";
        if ((long)(cmd.ExecuteScalar() ?? 0L) == 0)
        {
            // Explicit Ids 1 to 4 with DeviceType 0 to 3; only the console rate has HasClient 0
            // and allows up to 4 players.
            conn.ExecuteNonQuery(@"INSERT INTO Rates
                    (Id,Name,DeviceType,HasClient,BadgeColor,TextColor,SortOrder,IsBuiltIn,MinPlayers,MaxPlayers) VALUES
                    (1,'Low End',      0,1,'#1A1730','#6E8BFF',0,1,1,1),
                    (2,'Mid Range',    1,1,'#0C2A1C','#2BE08B',1,1,1,1),
                    (3,'High End',     2,1,'#2C220A','#FFB02E',2,1,1,1),
                    (4,'PlayStation 5',3,0,'#241046','#C77DFF',3,1,1,4);");
        }
        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = "SELECT COUNT(*) FROM Computers";
        // Seeds only an empty table; once any computer exists, none of the defaults are added
        // back.
        if ((long)(cmd2.ExecuteScalar() ?? 0L) == 0)
        {
            // Each pair is a number and a device type: PCs 1 to 3 get type 0, 4 to 6 type 1, 7 and
            // 8 type 2, 9 and 10 type 3. The name uses two digits, so 1 gives 'PC-01' and 10 gives
            // 'PC-10'.
            foreach (var (n, rt) in new[] { (1, 0), (2, 0), (3, 0), (4, 1), (5, 1), (6, 1), (7, 2), (8, 2), (9, 3), (10, 3) })
                conn.ExecuteNonQuery($@"INSERT INTO Computers (Number,Name,DeviceType) VALUES ({n},'PC-{n:D2}',{rt});");
        }
        using var cmd3 = conn.CreateCommand();
        cmd3.CommandText = "SELECT COUNT(*) FROM Products";
        if ((long)(cmd3.ExecuteScalar() ?? 0L) == 0)
        {
            // One sample product, added only when the table is empty.
            conn.ExecuteNonQuery(@"INSERT INTO Products
                    (Name,Price,CostPrice,Category,Stock,IsActive)
                    VALUES ('Pepsi',30000,20000,'Beverages',100,1);");
        }
        using var cmd4 = conn.CreateCommand();
        cmd4.CommandText = "SELECT COUNT(*) FROM Applications";
        if ((long)(cmd4.ExecuteScalar() ?? 0L) == 0)
        {
            // In a verbatim string the backslashes in the path are stored as written, with no
            // escaping.
            conn.ExecuteNonQuery(@"INSERT INTO Applications
                    (Name,Description,ExePath,WorkingDir,LaunchParams,IsEnabled,DisableSecurity,SortOrder)
                    VALUES ('Notepad','Text Editor','C:\Windows\System32\notepad.exe','','',1,0,0);");
        }
        // The demo member has no empty-table check and relies on INSERT OR IGNORE alone, unlike
        // the count-checked tables.
        var hd = HashPassword("demo123");
        conn.ExecuteNonQuery($@"INSERT OR IGNORE INTO Members
                (Username,PasswordHash,FullName,Phone,Balance,CreatedAt,UserGroupId)
                VALUES ('demo','{hd}','Demo User','09120000000',50000,'{DateTime.Now:o}',1);");
        using var cmd5 = conn.CreateCommand();
        cmd5.CommandText = "SELECT COUNT(*) FROM PaymentMethods";
        if ((long)(cmd5.ExecuteScalar() ?? 0L) == 0)
        {
            // POS (Type 1) and Mobile Transfer (Type 3) are delete-protected from the start,
            // matching the rule RunMigrations applies to Ids up to 4.
            conn.ExecuteNonQuery(@"INSERT INTO PaymentMethods (Name,Type,BankAccount,IsActive,IsDeleteProtected) VALUES
                    ('Cash',           0, NULL, 1, 0),
                    ('POS',            1, NULL, 1, 1),
                    ('Balance',        2, NULL, 1, 0),
                    ('Mobile Transfer',3, '',   1, 1);");
        }
        // OR IGNORE keeps any value already saved for a key, so these defaults only fill in keys
        // that are missing.
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('SecretHotkey','F6');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('AllowEmployeeFreeLogin','1');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('SecretHotkeyModifier','Alt');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('AutoShutdownMinutes','0');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('AdminTimeoutMinutes','0');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('Language','en');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('BookingWarningMinutes','60');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('ClientBookingReminder','1');");
        conn.ExecuteNonQuery(@"INSERT OR IGNORE INTO Settings (Key,Value) VALUES ('AllowBalanceTransfer','1');");
    }

    /// <summary>
    /// Opens a new connection on every call; the caller owns it and must dispose it.
    /// </summary>
    internal SqliteConnection Open()
    {
        // فتح اتصال جديد في كل مرة
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Makes SQLite wait up to 10000 ms for a lock held by another connection before failing
        // with a busy error; each caller opens its own connection, so several can hit the file at
        // the same time.
        conn.ExecuteNonQuery("PRAGMA busy_timeout=10000;");
        return conn;
    }

    /// <summary>Opens a new connection for callers outside this assembly; the caller disposes it.</summary>
    public SqliteConnection GetConnection() => Open();

    private static void TryAlter(SqliteConnection conn, string sql)
    {
        // For "ALTER TABLE x ADD COLUMN y", skip the statement when the column already exists.
        // Any other failure is swallowed.
        var parts = sql.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The statement is split on spaces only, so a statement split across tabs or line breaks
        // fails this match and goes straight to the try below.
        if (parts.Length >= 6 &&
            parts[0].Equals("ALTER", StringComparison.OrdinalIgnoreCase) &&
            parts[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase) &&
            parts[3].Equals("ADD", StringComparison.OrdinalIgnoreCase) &&
            parts[4].Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
        {
            // Brackets, double quotes and backticks around the names are removed before they are
            // compared.
            var table = parts[2].Trim('[', ']', '"', '`');
            var column = parts[5].Trim('[', ']', '"', '`');
            using (var chk = conn.CreateCommand())
            {
                // In table_info, ordinal 1 of each row is the column name, and it is compared
                // without regard to case.
                chk.CommandText = $"PRAGMA table_info(\"{table}\")";
                using var r = chk.ExecuteReader();
                while (r.Read())
                    if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return; // column already present — nothing to do
            }
        }
        // Reached when the statement is not a column addition or the column is missing; any error
        // is swallowed.
        try { conn.ExecuteNonQuery(sql); }
        catch { /* this update is optional/idempotent — never block startup on it */ }
    }

    // -- PASSWORD HASH (SHA256) --
    public static string HashPassword(string password)
    {
        // Appends a fixed suffix to the password, hashes its UTF-8 bytes with SHA-256, and returns
        // 64 lowercase hex characters, so equal passwords always give equal strings.
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(password + "YOUR_PASSWORD_SALT"));
        return Convert.ToHexString(hash).ToLower();
    }

    // -- LEGACY SHA1+base64 --
    public static string LegacyHashPassword(string password)
    {
        // SHA-1 of the bare UTF-8 password with no suffix, encoded as 28 Base64 characters, so its
        // output never equals HashPassword's output.
        using var sha = System.Security.Cryptography.SHA1.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
    }

    /// <summary>
    /// Most recently seen devices come first; an empty table gives an empty list.
    /// </summary>
    public List<AdminDevice> GetAdminDevices()
    {
        var list = new List<AdminDevice>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id,DeviceId,Label,AllowedComputers,LastSeenAt,LastIp,LastEmployee
                FROM AdminDevices ORDER BY LastSeenAt DESC";
        // The reader is declared after the connection, so it is disposed first when the method
        // returns.
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadAdminDevice(r));
        return list;
    }

}
