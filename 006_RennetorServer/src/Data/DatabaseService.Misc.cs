/*
 * Reads and writes offer balances and analytics, payment methods, personal file configs and
 * pricing profiles in SQLite. Each public method opens its own connection with Open(), runs
 * parameterized SQL and maps rows by column position, through shared readers or the SafeInt,
 * SafeStr and SafeDecimal helpers. Timestamps go in as round-trip "o" strings, so date filters are
 * text comparisons that rely on stored values having the same format. Pricing profile loading
 * passes its open connection on to GetPricingTimeRules, so each profile's time rules come back on
 * the same connection.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ── Offers System Extensions ───────────────────────────────────

    public decimal GetSessionApplicableBonusBalance(int memberId)
    {
        // Sums BonusRemaining over the member's offers with status 0, type 0 and a positive
        // balance that are not past their EndDate. Whether an offer counts for sessions comes from
        // the offer's own override, then its package, then a default of 1, so an offer with
        // neither set still counts. The LEFT JOIN keeps offers whose package row is missing.
        // Example: offers with 10 and 5 remaining, where the 5 has an EndDate before now, give 10.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT COALESCE(SUM(mo.BonusRemaining),0)
                FROM MemberOffers mo
                LEFT JOIN OfferPackages op ON op.Id=mo.OfferPackageId
                WHERE mo.MemberId=@mid AND mo.Status=0 AND mo.OfferType=0 AND mo.BonusRemaining>0
                  AND COALESCE(mo.BonusAppliesToSessions, op.AppliesToSessions, 1)=1
                  AND (mo.EndDate IS NULL OR mo.EndDate > @now)";
        cmd.Parameters.AddWithValue("@mid", memberId);
        // EndDate > @now is a string comparison, so it orders correctly only when EndDate was also
        // written in the "o" format.
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        // COALESCE in the SQL already turns an empty sum into 0; the ?? 0m only covers
        // ExecuteScalar returning null.
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
    }

    public OfferAnalyticsSummary GetOfferAnalytics()
    {
        // Fills one summary from four queries that run in sequence on a single connection.
        var r = new OfferAnalyticsSummary();
        using var conn = Open();

        // Offers sold per package
        using (var cmd = conn.CreateCommand())
        {
            // The LEFT JOIN keeps packages with no member offers, whose SUM columns come back NULL
            // and are read as 0 below. Status 0, 1, 3 and 2 feed the active, consumed, voided and
            // expired counts in that order. Column 10 counts paid offers with a positive assigned
            // price, and column 11 sums the assigned price of every paid offer.
            cmd.CommandText = @"SELECT op.Id, op.Name, op.Type, op.Price, op.SoldCount, op.MaxSoldCount,
                    SUM(CASE WHEN mo.Status=0 THEN 1 ELSE 0 END),
                    SUM(CASE WHEN mo.Status=1 THEN 1 ELSE 0 END),
                    SUM(CASE WHEN mo.Status=3 THEN 1 ELSE 0 END),
                    SUM(CASE WHEN mo.Status=2 THEN 1 ELSE 0 END),
                    SUM(CASE WHEN mo.IsPaid=1 AND COALESCE(mo.AssignedPrice,0)>0 THEN 1 ELSE 0 END),
                    SUM(CASE WHEN mo.IsPaid=1 THEN COALESCE(mo.AssignedPrice,0) ELSE 0 END)
                    FROM OfferPackages op
                    LEFT JOIN MemberOffers mo ON mo.OfferPackageId=op.Id
                    GROUP BY op.Id ORDER BY op.Priority ASC, op.Id ASC";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var pkg = new OfferPackageAnalytics
                {
                    Id = rdr.GetInt32(0), Name = rdr.GetString(1),
                    Type = (OfferType)rdr.GetInt32(2), Price = rdr.GetDecimal(3),
                    SoldCount = rdr.GetInt32(4), MaxSoldCount = rdr.GetInt32(5),
                    ActiveCount   = rdr.IsDBNull(6)  ? 0 : rdr.GetInt32(6),
                    ConsumedCount = rdr.IsDBNull(7)  ? 0 : rdr.GetInt32(7),
                    VoidedCount   = rdr.IsDBNull(8)  ? 0 : rdr.GetInt32(8),
                    ExpiredCount  = rdr.IsDBNull(9)  ? 0 : rdr.GetInt32(9),
                };
                // Only paid offers priced above zero add to TotalOffersSold. Example: paid offers
                // at 20, 20 and 0 give paid = 2 and revenue 40.
                var paid = rdr.IsDBNull(10) ? 0 : rdr.GetInt32(10);
                pkg.Revenue = rdr.IsDBNull(11) ? 0m : rdr.GetDecimal(11);
                r.Packages.Add(pkg);
                // Package totals accumulate across the rows, so TotalOffersSold and TotalRevenue
                // cover every package returned.
                r.TotalOffersSold += paid;
                r.TotalRevenue += pkg.Revenue;
            }
        }

        // Bonus outstanding (current bonus balance of members)
        using (var cmd = conn.CreateCommand())
        {
            // A NULL IsDeleted counts as not deleted, so members whose flag was never set are
            // included.
            cmd.CommandText = "SELECT COALESCE(SUM(BonusBalance),0) FROM Members WHERE (IsDeleted=0 OR IsDeleted IS NULL)";
            r.TotalBonusOutstanding = Convert.ToDecimal(cmd.ExecuteScalar());
        }

        // Discounts + bonus used across sessions, session products, and time credits.
        // Each source gets its own scalar subquery so they can't multiply each other.
        using (var cmd = conn.CreateCommand())
        {
            // Voided session products and voided time credits are left out of both totals. Session
            // rows are summed without a void filter. Example: session discounts of 5 and product
            // discounts of 3 give TotalDiscountApplied 8.
            cmd.CommandText = @"SELECT
                    (SELECT COALESCE(SUM(DiscountAmountApplied),0) FROM Sessions)
                        + (SELECT COALESCE(SUM(DiscountApplied),0) FROM SessionProducts WHERE COALESCE(IsVoid,0)=0),
                    (SELECT COALESCE(SUM(BonusAmountUsed),0) FROM Sessions)
                        + (SELECT COALESCE(SUM(BonusDeducted),0) FROM SessionProducts WHERE COALESCE(IsVoid,0)=0)
                        + (SELECT COALESCE(SUM(BonusDeducted),0) FROM MemberTimeCredits WHERE COALESCE(IsVoided,0)=0)";
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
            {
                // Column 0 is the discount total and column 1 the bonus total, in the order of the
                // SELECT.
                r.TotalDiscountApplied = SafeDecimal(rdr, 0);
                r.TotalBonusUsedInSessions = SafeDecimal(rdr, 1);
            }
        }

        // Pending gift requests
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM GiftRequests WHERE Status=0";
            // Only status 0 requests are counted; other statuses are ignored.
            r.PendingGiftRequests = Convert.ToInt32(cmd.ExecuteScalar());
        }

        return r;
    }

    public List<MemberOffer> GetMemberOffersInRange(DateTime from, DateTime to, bool usePaidVoidDate = false)
    {
        // Both bounds are inclusive and compared as "o" strings. With usePaidVoidDate, an offer
        // also matches if it was paid or voided inside the range, even when it was assigned
        // earlier. It still appears once because the conditions are ORed in a single WHERE.
        var list = new List<MemberOffer>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        var dateFilter = usePaidVoidDate
            ? "(mo.AssignedAt >= @from AND mo.AssignedAt <= @to) OR (mo.PaidAt >= @from AND mo.PaidAt <= @to) OR (mo.VoidedAt >= @from AND mo.VoidedAt <= @to)"
            : "mo.AssignedAt >= @from AND mo.AssignedAt <= @to";
        // dateFilter is always one of the two fixed strings above, while the dates go in as
        // parameters. Columns 0 to 22 must keep the order ReadMemberOffer expects. Columns 23 and
        // 24, username and BalanceDeducted, are read by this method itself.
        cmd.CommandText = $@"SELECT mo.Id,mo.MemberId,mo.OfferPackageId,mo.OfferPackageName,
                mo.OfferType,mo.BonusRemaining,mo.StartDate,mo.EndDate,
                mo.Status,mo.AssignedAt,mo.ConsumedAt,mo.PaymentMethodId,
                mo.AssignedByEmployeeId,mo.VoidedByEmployeeId,mo.VoidedAt,mo.SourceCashbackMemberOfferId,mo.NextRenewalAt,
                mo.IsPaid,mo.PaidBy,mo.PaidAt,mo.VoidedBy,mo.AssignedPrice,mo.CoverRemaining,
                COALESCE(m.Username,'') AS MemberUsername, COALESCE(mo.BalanceDeducted,0) AS BalanceDeducted
                FROM MemberOffers mo
                LEFT JOIN Members m ON m.Id = mo.MemberId
                WHERE ({dateFilter})
                ORDER BY mo.AssignedAt DESC";
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to", to.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // hasPkgCols stays false here, so ReadMemberOffer does not read columns 23 to 26:
            // AppliesToSessions and AppliesToProducts become true, and PercentValue and
            // AmountValue become 0.
            var mo = ReadMemberOffer(r);
            mo.MemberUsername = r.IsDBNull(23) ? "" : r.GetString(23);
            mo.BalanceDeducted = SafeDecimal(r, 24);
            list.Add(mo);
        }
        return list;
    }

    private static MemberOffer ReadMemberOffer(SqliteDataReader r, bool hasPkgCols = false)
    {
        // Maps by fixed position, so every caller's SELECT must list the 23 MemberOffers columns
        // in this order. With hasPkgCols, columns 23 to 26 must hold the package's session flag,
        // product flag, percent and amount. Columns 0 to 4 and 8 are read without a null check.
        // Nullable columns fall back to -1 for PaymentMethodId, 0 for AssignedByEmployeeId, "" for
        // text fields and null for optional ones. PaidAt is parsed with DateTime.Parse under the
        // current culture.
        var mo = new MemberOffer
        {
            Id = r.GetInt32(0), MemberId = r.GetInt32(1),
            OfferPackageId = r.GetInt32(2), OfferPackageName = r.GetString(3),
            OfferType = (OfferType)r.GetInt32(4),
            BonusRemaining = r.IsDBNull(5) ? 0m : r.GetDecimal(5),
            StartDate = r.IsDBNull(6) ? null : r.GetString(6),
            EndDate = r.IsDBNull(7) ? null : r.GetString(7),
            Status = (MemberOfferStatus)r.GetInt32(8),
            AssignedAt = r.IsDBNull(9) ? "" : r.GetString(9),
            ConsumedAt = r.IsDBNull(10) ? null : r.GetString(10),
            PaymentMethodId = r.IsDBNull(11) ? -1 : r.GetInt32(11),
            AssignedByEmployeeId = r.IsDBNull(12) ? 0 : r.GetInt32(12),
            VoidedByEmployeeId = r.IsDBNull(13) ? null : r.GetInt32(13),
            VoidedAt = r.IsDBNull(14) ? null : r.GetString(14),
            SourceCashbackMemberOfferId = r.IsDBNull(15) ? null : r.GetInt32(15),
            NextRenewalAt = r.IsDBNull(16) ? null : r.GetString(16),
            IsPaid = !r.IsDBNull(17) && r.GetInt32(17) == 1,
            PaidBy = r.IsDBNull(18) ? "" : r.GetString(18),
            PaidAt = r.IsDBNull(19) ? null : DateTime.Parse(r.GetString(19)),
            VoidedBy = r.IsDBNull(20) ? "" : r.GetString(20),
            AssignedPrice = r.IsDBNull(21) ? 0m : r.GetDecimal(21),
            CoverRemaining = r.IsDBNull(22) ? null : r.GetDecimal(22),
            AppliesToSessions = !hasPkgCols || r.IsDBNull(23) || r.GetInt32(23) == 1,
            AppliesToProducts = !hasPkgCols || r.IsDBNull(24) || r.GetInt32(24) == 1,
            PercentValue = hasPkgCols && !r.IsDBNull(25) ? r.GetDecimal(25) : 0m,
            AmountValue = hasPkgCols && !r.IsDBNull(26) ? r.GetDecimal(26) : 0m,
        };
        return mo;
    }

    // ── Payment Methods ────────────────────────────────────────────

    public List<PaymentMethod> GetPaymentMethods(bool activeOnly = false, bool includePrivate = true)
    {
        var list = new List<PaymentMethod>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Filters are fixed literals joined by AND. Example: activeOnly true and includePrivate
        // false give "WHERE IsActive=1 AND FullAccessOnly=0". With neither set, every row is
        // returned.
        var conditions = new List<string>();
        if (activeOnly) conditions.Add("IsActive=1");
        if (!includePrivate) conditions.Add("FullAccessOnly=0");
        var filter = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
        cmd.CommandText = $"SELECT Id,Name,Type,BankAccount,IsActive,IsDeleteProtected,FullAccessOnly FROM PaymentMethods {filter} ORDER BY Id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PaymentMethod {
                Id = SafeInt(r, 0), Name = SafeStr(r, 1),
                Type = (PaymentMethodType)SafeInt(r, 2),
                BankAccount = r.IsDBNull(3) ? null : SafeStr(r, 3),
                IsActive = SafeInt(r, 4) == 1,
                IsDeleteProtected = SafeInt(r, 5) == 1,
                FullAccessOnly = SafeInt(r, 6) == 1
            });
        return list;
    }

    public PaymentMethod? GetPaymentMethodById(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,Name,Type,BankAccount,IsActive,IsDeleteProtected,FullAccessOnly FROM PaymentMethods WHERE Id=@id LIMIT 1";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has this id.
        if (!r.Read()) return null;
        return new PaymentMethod {
            Id = SafeInt(r, 0), Name = SafeStr(r, 1),
            Type = (PaymentMethodType)SafeInt(r, 2),
            BankAccount = r.IsDBNull(3) ? null : SafeStr(r, 3),
            IsActive = SafeInt(r, 4) == 1,
            IsDeleteProtected = SafeInt(r, 5) == 1,
            FullAccessOnly = SafeInt(r, 6) == 1
        };
    }

    public bool IsPaymentMethodFullAccessOnly(int id)
    {
        // Ids of zero or below return false without a query; a missing row or a NULL flag also
        // gives false.
        if (id <= 0) return false;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT FullAccessOnly FROM PaymentMethods WHERE Id=@id LIMIT 1";
        cmd.Parameters.AddWithValue("@id", id);
        var v = cmd.ExecuteScalar();
        return v != null && v != DBNull.Value && Convert.ToInt32(v) == 1;
    }

    /// <summary>First active BALANCE payment method id, or 0.</summary>
    public int GetBalancePaymentMethodId()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Picks the lowest active id of type 2, the one the summary calls BALANCE. Returns 0 when
        // none exists.
        cmd.CommandText = "SELECT Id FROM PaymentMethods WHERE Type=2 AND IsActive=1 ORDER BY Id LIMIT 1";
        var o = cmd.ExecuteScalar();
        return (o != null && o != DBNull.Value) ? Convert.ToInt32(o) : 0;
    }

    public int AddPaymentMethod(PaymentMethod pm)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid() runs in the same command on the same connection, so the scalar is
        // the new row's Id.
        cmd.CommandText = @"INSERT INTO PaymentMethods (Name,Type,BankAccount,IsActive,IsDeleteProtected,FullAccessOnly)
                VALUES(@n,@t,@b,@a,@d,@f); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", pm.Name); cmd.Parameters.AddWithValue("@t", (int)pm.Type);
        // A null BankAccount is written as SQL NULL.
        cmd.Parameters.AddWithValue("@b", (object?)pm.BankAccount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@a", pm.IsActive ? 1 : 0); cmd.Parameters.AddWithValue("@d", pm.IsDeleteProtected ? 1 : 0);
        cmd.Parameters.AddWithValue("@f", pm.FullAccessOnly ? 1 : 0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdatePaymentMethod(PaymentMethod pm)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Overwrites every column from pm; an id with no row updates nothing and raises no error.
        cmd.CommandText = "UPDATE PaymentMethods SET Name=@n,Type=@t,BankAccount=@b,IsActive=@a,IsDeleteProtected=@d,FullAccessOnly=@f WHERE Id=@id";
        cmd.Parameters.AddWithValue("@n", pm.Name); cmd.Parameters.AddWithValue("@t", (int)pm.Type);
        cmd.Parameters.AddWithValue("@b", (object?)pm.BankAccount ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@a", pm.IsActive ? 1 : 0); cmd.Parameters.AddWithValue("@d", pm.IsDeleteProtected ? 1 : 0);
        cmd.Parameters.AddWithValue("@f", pm.FullAccessOnly ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", pm.Id); cmd.ExecuteNonQuery();
    }

    public void DeletePaymentMethod(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An id with no row deletes nothing.
        cmd.CommandText = "DELETE FROM PaymentMethods WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
    }

    // ── Personal File Configs ──────────────────────────────────────

    public List<PersonalFileConfig> GetPersonalFileConfigs()
    {
        var list = new List<PersonalFileConfig>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Column order must match the positions read by ReadPersonalFileConfig.
        cmd.CommandText = "SELECT Id,Name,IsActive,Type,Directory,IncludeFiles,ExcludeFiles,IncludeSubfolders,DeleteLocalAtLogout,KeyPath,ValueName,MaxSizeMb,GuestDefaultPath,SyncEverything,IncludeFolders FROM PersonalFileConfigs ORDER BY Name";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadPersonalFileConfig(r));
        return list;
    }

    /// <summary>
    /// Maps one row by position, turning integer columns into bools by comparing with 1 and casting
    /// Type to PersonalFileType.
    /// </summary>
    private static PersonalFileConfig ReadPersonalFileConfig(SqliteDataReader r) => new() {
        Id = SafeInt(r, 0), Name = SafeStr(r, 1), IsActive = SafeInt(r, 2) == 1,
        Type = (PersonalFileType)SafeInt(r, 3), Directory = SafeStr(r, 4),
        IncludeFiles = SafeStr(r, 5), ExcludeFiles = SafeStr(r, 6),
        IncludeSubfolders = SafeInt(r, 7) == 1, DeleteLocalAtLogout = SafeInt(r, 8) == 1,
        KeyPath = SafeStr(r, 9), ValueName = SafeStr(r, 10), MaxSizeMb = SafeInt(r, 11, 16),
        GuestDefaultPath = SafeStr(r, 12), SyncEverything = SafeInt(r, 13, 1) == 1,
        IncludeFolders = SafeStr(r, 14)
    };

    public int AddPersonalFileConfig(PersonalFileConfig c)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO PersonalFileConfigs
                (Name,IsActive,Type,Directory,IncludeFiles,ExcludeFiles,IncludeSubfolders,DeleteLocalAtLogout,KeyPath,ValueName,MaxSizeMb,GuestDefaultPath,SyncEverything,IncludeFolders)
                VALUES (@nm,@ia,@ty,@dir,@inc,@exc,@sub,@del,@kp,@vn,@max,@gdp,@syncall,@incf); SELECT last_insert_rowid();";
        // Add and Update bind parameters through the same helper, so both use the same names.
        // Update then adds @id.
        AddPersonalFileParams(cmd, c);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdatePersonalFileConfig(PersonalFileConfig c)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE PersonalFileConfigs SET
                Name=@nm, IsActive=@ia, Type=@ty, Directory=@dir, IncludeFiles=@inc, ExcludeFiles=@exc,
                IncludeSubfolders=@sub, DeleteLocalAtLogout=@del, KeyPath=@kp, ValueName=@vn, MaxSizeMb=@max,
                GuestDefaultPath=@gdp, SyncEverything=@syncall, IncludeFolders=@incf
                WHERE Id=@id";
        AddPersonalFileParams(cmd, c);
        cmd.Parameters.AddWithValue("@id", c.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Null text fields other than Name are stored as "", so these columns get empty strings rather
    /// than NULL from this path.
    /// </summary>
    private static void AddPersonalFileParams(SqliteCommand cmd, PersonalFileConfig c)
    {
        cmd.Parameters.AddWithValue("@nm", c.Name); cmd.Parameters.AddWithValue("@ia", c.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@ty", (int)c.Type); cmd.Parameters.AddWithValue("@dir", c.Directory ?? "");
        cmd.Parameters.AddWithValue("@inc", c.IncludeFiles ?? ""); cmd.Parameters.AddWithValue("@exc", c.ExcludeFiles ?? "");
        cmd.Parameters.AddWithValue("@sub", c.IncludeSubfolders ? 1 : 0); cmd.Parameters.AddWithValue("@del", c.DeleteLocalAtLogout ? 1 : 0);
        cmd.Parameters.AddWithValue("@kp", c.KeyPath ?? ""); cmd.Parameters.AddWithValue("@vn", c.ValueName ?? "");
        cmd.Parameters.AddWithValue("@max", c.MaxSizeMb);
        cmd.Parameters.AddWithValue("@gdp", c.GuestDefaultPath ?? "");
        cmd.Parameters.AddWithValue("@syncall", c.SyncEverything ? 1 : 0);
        cmd.Parameters.AddWithValue("@incf", c.IncludeFolders ?? "");
    }

    public void DeletePersonalFileConfig(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM PersonalFileConfigs WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
    }

    // ── Pricing Profiles ───────────────────────────────────────────

    public List<PricingProfile> GetAllPricingProfiles()
    {
        var list = new List<PricingProfile>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ordered by name. Time rules are fetched per profile on the same connection while this
        // reader is still open, so three profiles cost one query plus three more.
        cmd.CommandText = "SELECT * FROM PricingProfiles ORDER BY Name";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var p = ReadPricingProfile(r);
            p.TimeRules = GetPricingTimeRules(conn, p.Id);
            list.Add(p);
        }
        return list;
    }

    public PricingProfile? GetPricingProfile(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM PricingProfiles WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var p = ReadPricingProfile(r);
        // The reader is closed before the time-rule query runs on the same connection.
        r.Close();
        p.TimeRules = GetPricingTimeRules(conn, p.Id);
        return p;
    }
}
