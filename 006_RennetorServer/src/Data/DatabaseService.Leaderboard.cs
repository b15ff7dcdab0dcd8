/*
 * Reads and writes the SQLite data behind member playtime rankings, offer packages and bonus
 * credits. GetLeaderboard and GetLeaderboardRange both pass into QueryLeaderboard, which sums play
 * time per member inside an optional launch-time window and numbers the rows in result order. The
 * offer package reads share one column list that ReadOfferPackage decodes, and the insert and
 * update share BindOfferPackageParams, so column order and parameter names must stay in step with
 * those helpers. Cashback and void-refund bonuses each insert a MemberOffers display row and then
 * call AddMemberBonusBalance, with each database step opening its own connection.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ── Leaderboard ───────────────────────────────────────────────────────────
    public List<LeaderboardEntry> GetLeaderboard(
        LeaderboardPeriod period, int? appId = null, int limit = 10)
    {
        string calSys = GetSetting("CalendarSystem", "Christian");
        // Week / month ranges are computed per the configured calendar system so the
        // "this week" rule (e.g. Saturday-start in Jordan) matches the rest of the app.
        DateTime? from = period switch
        {
            LeaderboardPeriod.Weekly  => CalendarHelper.GetWeekStart(DateTime.Now, calSys),
            LeaderboardPeriod.Monthly => CalendarHelper.GetMonthStart(DateTime.Now, calSys),
            _                        => null
        };
        // Passing to: null leaves the range open-ended, so Weekly counts from the week start
        // onward. Any other period value leaves from null as well, so no date filter applies and
        // the ranking covers all recorded play.
        return QueryLeaderboard(from, to: null, appId, limit);
    }

    /// <summary>
    /// Leaderboard restricted to an arbitrary date range (wizard active days), so the
    /// ranking matches the date filter already applied to the report KPI.
    /// </summary>
    public List<LeaderboardEntry> GetLeaderboardRange(
        DateTime from, DateTime to, int? appId = null, int limit = 50)
        => QueryLeaderboard(from, to, appId, limit);

    private List<LeaderboardEntry> QueryLeaderboard(
        DateTime? from, DateTime? to, int? appId, int limit)
    {
        var list = new List<LeaderboardEntry>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Excludes guests, NoMember (id -1), anonymous PC users (username
        // starting with 'guest_pc'), and apps opted out of the leaderboard.
        cmd.CommandText = @"SELECT pl.MemberId,
                    COALESCE(NULLIF(m.FullName,''), pl.MemberUsername) AS DisplayName,
                    SUM(pl.DurationSeconds) AS TotalSeconds
                FROM AppPlayLogs pl
                JOIN Members m ON m.Id = pl.MemberId
                LEFT JOIN Applications ap ON ap.Id = pl.AppId
                WHERE m.IsGuest = 0
                  AND pl.MemberUsername NOT LIKE 'guest_pc%'
                  AND COALESCE(ap.AllowLeaderboard,1) = 1
                  AND COALESCE(m.LeaderboardOptOut, 0) = 0
                  AND (@from IS NULL OR pl.LaunchTime >= @from)
                  AND (@to IS NULL OR pl.LaunchTime < @to)
                  AND (@appId IS NULL OR pl.AppId = @appId)
                GROUP BY pl.MemberId
                HAVING TotalSeconds > 0
                ORDER BY TotalSeconds DESC
                LIMIT @limit";
        // Dates are bound as "yyyy-MM-dd HH:mm:ss" text, so the comparison with LaunchTime is
        // textual. It only orders correctly when LaunchTime is stored in a form that sorts the
        // same way. A null bound becomes DBNull, which makes "@from IS NULL" true.
        cmd.Parameters.AddWithValue("@from",  (from.HasValue ? (object)from.Value.ToString("yyyy-MM-dd HH:mm:ss") : null)
                                                ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@to",    (to.HasValue ? (object)to.Value.ToString("yyyy-MM-dd HH:mm:ss") : null)
                                                ?? DBNull.Value);
        // A null appId becomes SQL NULL, which disables the per-app filter so every allowed app
        // counts.
        cmd.Parameters.AddWithValue("@appId", (object?)appId ?? DBNull.Value);
        // SQLite treats a negative LIMIT as no upper bound, so a negative limit returns every
        // qualifying member.
        cmd.Parameters.AddWithValue("@limit", limit);
        using var r = cmd.ExecuteReader();
        // Rank comes from read order, which is TotalSeconds descending, and is not stored in the
        // database.
        int rank = 1;
        while (r.Read())
            list.Add(new LeaderboardEntry
            {
                Rank = rank++, MemberId = r.GetInt32(0),
                DisplayName = r.GetString(1), TotalSeconds = r.GetInt64(2)
            });
        return list;
    }

    /// <summary>
    /// Lists the apps that have at least one play log and are not opted out, where a null
    /// AllowLeaderboard counts as allowed. DISTINCT collapses the many log rows per app into one
    /// row. Member exclusions do not apply here, so an app played only by guests appears in this
    /// list but yields an empty ranking.
    /// </summary>
    public List<LeaderboardGame> GetLeaderboardGames()
    {
        var list = new List<LeaderboardGame>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT DISTINCT a.Id, a.Name
                FROM Applications a
                JOIN AppPlayLogs pl ON pl.AppId = a.Id
                WHERE COALESCE(a.AllowLeaderboard,1) = 1
                ORDER BY a.Name";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LeaderboardGame { Id = r.GetInt32(0), Name = r.GetString(1) });
        return list;
    }

    // ── Offer Packages ────────────────────────────────────────────────────────
    public List<OfferPackage> GetOfferPackages()
    {
        var list = new List<OfferPackage>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // ReadOfferPackage receives this column order. The two COALESCEs make null cashback scope
        // flags read as sessions on and products off. Sorting by Id after Priority keeps packages
        // with equal priority in a stable order.
        cmd.CommandText = @"SELECT Id,Name,Description,Type,AmountValue,PercentValue,
                AppliesToSessions,AppliesToProducts,IsStackable,Priority,
                MaxSoldCount,SoldCount,MaxDays,AllowDynamicStartDate,AllowDynamicEndDate,
                AvailableFrom,AvailableTo,DeviceTypeRestriction,IsBirthdayOffer,
                RecurringInterval,AllowPayLater,Price,MaxCoverAmount,IsActive,CreatedAt,
                COALESCE(CashbackBonusAppliesToSessions,1),COALESCE(CashbackBonusAppliesToProducts,0)
                FROM OfferPackages ORDER BY Priority ASC, Id ASC";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadOfferPackage(r));
        return list;
    }

    public int AddOfferPackage(OfferPackage pkg)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // SoldCount is inserted as the literal 0, so a new package always starts unsold whatever
        // pkg.SoldCount holds. last_insert_rowid() runs on the same connection and returns the new
        // Id, which ExecuteScalar yields as a long before it is converted.
        cmd.CommandText = @"INSERT INTO OfferPackages
                (Name,Description,Type,AmountValue,PercentValue,
                 AppliesToSessions,AppliesToProducts,IsStackable,Priority,
                 MaxSoldCount,SoldCount,MaxDays,AllowDynamicStartDate,AllowDynamicEndDate,
                 AvailableFrom,AvailableTo,DeviceTypeRestriction,IsBirthdayOffer,
                 RecurringInterval,AllowPayLater,Price,MaxCoverAmount,IsActive,CreatedAt,
                 CashbackBonusAppliesToSessions,CashbackBonusAppliesToProducts)
                VALUES(@n,@d,@type,@amt,@pct,
                       @appS,@appP,@stack,@pri,
                       @maxSold,0,@maxDays,@dynStart,@dynEnd,
                       @af,@at,@dtr,@bday,
                       @recur,@pl,@price,@maxCover,@active,@created,
                       @cbS,@cbP);
                SELECT last_insert_rowid();";
        BindOfferPackageParams(cmd, pkg);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void UpdateOfferPackage(OfferPackage pkg)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // SoldCount and CreatedAt are not in the SET list, so an update keeps their stored values.
        // An Id that matches no row updates nothing and raises no error.
        cmd.CommandText = @"UPDATE OfferPackages SET
                Name=@n, Description=@d, Type=@type,
                AmountValue=@amt, PercentValue=@pct,
                AppliesToSessions=@appS, AppliesToProducts=@appP,
                IsStackable=@stack, Priority=@pri,
                MaxSoldCount=@maxSold, MaxDays=@maxDays,
                AllowDynamicStartDate=@dynStart, AllowDynamicEndDate=@dynEnd,
                AvailableFrom=@af, AvailableTo=@at,
                DeviceTypeRestriction=@dtr, IsBirthdayOffer=@bday,
                RecurringInterval=@recur, AllowPayLater=@pl,
                Price=@price, MaxCoverAmount=@maxCover, IsActive=@active,
                CashbackBonusAppliesToSessions=@cbS, CashbackBonusAppliesToProducts=@cbP
                WHERE Id=@id";
        BindOfferPackageParams(cmd, pkg);
        // @id is added after the shared binding because only the UPDATE statement uses it.
        cmd.Parameters.AddWithValue("@id", pkg.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Deleting an Id that does not exist affects no rows and is silently accepted.
    /// </summary>
    public void DeleteOfferPackage(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM OfferPackages WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public OfferPackage? GetOfferPackageById(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // This column list must match the one in GetOfferPackages, since both feed
        // ReadOfferPackage.
        cmd.CommandText = @"SELECT Id,Name,Description,Type,AmountValue,PercentValue,
                AppliesToSessions,AppliesToProducts,IsStackable,Priority,
                MaxSoldCount,SoldCount,MaxDays,AllowDynamicStartDate,AllowDynamicEndDate,
                AvailableFrom,AvailableTo,DeviceTypeRestriction,IsBirthdayOffer,
                RecurringInterval,AllowPayLater,Price,MaxCoverAmount,IsActive,CreatedAt,
                COALESCE(CashbackBonusAppliesToSessions,1),COALESCE(CashbackBonusAppliesToProducts,0)
                FROM OfferPackages WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no package has this Id.
        return r.Read() ? ReadOfferPackage(r) : null;
    }

    // ── Cashback bonus ─────────────────────────────────────────────────────────
    public void CreateCashbackBonus(int memberId, decimal cashbackAmount,
        int sourceCashbackMemberOfferId, OfferPackage pkg)
    {
        // 1. Credit the member-facing balance display (separate table).
        using (var conn = Open())
        using (var cmd  = conn.CreateCommand())
        {
            // A single round-trip timestamp fills both AssignedAt and PaidAt, so the two values
            // are identical.
            string now = DateTime.Now.ToString("o");
            // The new row is recorded as already paid, with PaidBy 'Cashback',
            // AssignedByEmployeeId 0 and AssignedPrice 0. Its scope flags are copied from the
            // package, and it points back to the offer that earned it through
            // SourceCashbackMemberOfferId.
            cmd.CommandText = @"INSERT INTO MemberOffers
                (MemberId,OfferPackageId,OfferPackageName,OfferType,BonusRemaining,
                 Status,AssignedAt,AssignedByEmployeeId,IsPaid,PaidBy,PaidAt,VoidedBy,AssignedPrice,
                 SourceCashbackMemberOfferId,BonusAppliesToSessions,BonusAppliesToProducts)
                VALUES(@mid,@pkgId,@pkgName,0,@bonus,
                       0,@now,0,1,'Cashback',@now,'',0,
                       @srcId,@bS,@bP)";
            cmd.Parameters.AddWithValue("@mid",    memberId);
            cmd.Parameters.AddWithValue("@pkgId",  pkg.Id);
            cmd.Parameters.AddWithValue("@pkgName", pkg.Name);
            cmd.Parameters.AddWithValue("@bonus",  cashbackAmount);
            cmd.Parameters.AddWithValue("@now",    now);
            cmd.Parameters.AddWithValue("@srcId",  sourceCashbackMemberOfferId);
            cmd.Parameters.AddWithValue("@bS",     pkg.CashbackBonusAppliesToSessions ? 1 : 0);
            cmd.Parameters.AddWithValue("@bP",     pkg.CashbackBonusAppliesToProducts ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        // 2. Track granted cashback on the source MemberOffers row (row exists — pay-later).
        using (var conn = Open())
        using (var cmd  = conn.CreateCommand())
        {
            // Accumulates instead of overwriting. COALESCE treats a null as 0, so grants of 5 and
            // then 3 leave 8. If no row has that Id, nothing changes.
            cmd.CommandText = "UPDATE MemberOffers SET MemberCashbackGiven=COALESCE(MemberCashbackGiven,0)+@amt WHERE Id=@id";
            cmd.Parameters.AddWithValue("@amt", (double)cashbackAmount);
            cmd.Parameters.AddWithValue("@id",  sourceCashbackMemberOfferId);
            cmd.ExecuteNonQuery();
        }

        // 3. Add to spendable balance + log against source offer.
        AddMemberBonusBalance(memberId, cashbackAmount);
        // The log entry is attached to the source offer, not to the bonus row just inserted.
        AddMemberOfferLog(sourceCashbackMemberOfferId, memberId, "cashback_granted",
            cashbackAmount, $"Cashback from '{pkg.Name}'");
    }

    // ── Void refund bonus ──────────────────────────────────────────────────────
    public void CreateVoidRefundBonus(int memberId, decimal amount,
        bool appliesToSessions, bool appliesToProducts, string note,
        int? employeeId = null)
    {
        // Zero or negative amounts return before anything is written, so no display row and no
        // balance change are made.
        if (amount <= 0) return;

        // Display-balance row (separate table) — preserves scope/source metadata.
        using (var conn = Open())
        using (var cmd  = conn.CreateCommand())
        {
            string now = DateTime.Now.ToString("o");
            // OfferPackageId is 0 because the bonus comes from no package. The note serves as both
            // the name and PaidBy, and a null employeeId is stored as NULL.
            cmd.CommandText = @"INSERT INTO MemberOffers
                (MemberId,OfferPackageId,OfferPackageName,OfferType,BonusRemaining,
                 Status,AssignedAt,AssignedByEmployeeId,IsPaid,PaidBy,PaidAt,VoidedBy,AssignedPrice,
                 BonusAppliesToSessions,BonusAppliesToProducts)
                VALUES(@mid,0,@note,0,@bonus,
                       0,@now,@eid,1,@note,@now,'','0',
                       @bS,@bP)";
            cmd.Parameters.AddWithValue("@mid",  memberId);
            cmd.Parameters.AddWithValue("@note", note);
            cmd.Parameters.AddWithValue("@bonus", amount);
            cmd.Parameters.AddWithValue("@now",  now);
            cmd.Parameters.AddWithValue("@eid",  (object?)employeeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bS",   appliesToSessions ? 1 : 0);
            cmd.Parameters.AddWithValue("@bP",   appliesToProducts ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        // The spendable balance is credited only after the display row has been inserted.
        AddMemberBonusBalance(memberId, amount);
    }
}
