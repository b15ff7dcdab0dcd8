/*
 * Extends the SQLite data service with reads and writes for financial totals, traffic snapshots,
 * game wishes, gift requests and activity logs. Every public method opens its own connection
 * through Open, runs one or two parameterised commands and disposes everything before it returns,
 * so no state is held between calls. Timestamps are stored as text, so range filters only work
 * when the parameters are formatted the same way as the stored values: ISO 8601 round-trip strings
 * for most tables, and second-precision local strings for traffic snapshots. Gift requests and
 * activity logs use status or void columns in their WHERE clauses, so each row can change state
 * only once.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    /// <summary>
    /// Maps a reader row to a FinancialTransaction by column position, so the SELECT that feeds it
    /// must list its sixteen columns in exactly this order. Nullable ids and dates become null,
    /// missing names become an empty string, and the two flags are true only when the stored value
    /// is exactly 1.
    /// </summary>
    private static FinancialTransaction ReadFinancialTransaction(SqliteDataReader r) =>
        new FinancialTransaction
        {
            Id = SafeInt(r, 0),
            SessionId = r.IsDBNull(1) ? null : SafeInt(r, 1),
            MemberId = r.IsDBNull(2) ? null : SafeInt(r, 2),
            MemberName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
            ComputerNumber = SafeInt(r, 4),
            TotalAmount = SafeDecimal(r, 5),
            ProductsCost = SafeDecimal(r, 6),
            TotalPaid = SafeDecimal(r, 7),
            PaymentMethod = (PaymentType)SafeInt(r, 8),
            IsPaid = SafeInt(r, 9) == 1,
            IsVoid = SafeInt(r, 10) == 1,
            EmployeeId = r.IsDBNull(11) ? null : SafeInt(r, 11),
            EmployeeName = r.IsDBNull(12) ? "" : SafeStr(r, 12),
            DateTimeAdded = ParseDt(r, 13),
            DateTimePaid = r.IsDBNull(14) ? null : ParseDt(r, 14),
            Note = r.IsDBNull(15) ? null : SafeStr(r, 15),
        };

    /// <summary>
    /// Returns session revenue, product profit and the number of sessions whose StartTime falls
    /// within the inclusive range. Both bounds are compared as ISO strings, so they must use the
    /// same format the rows were written with.
    /// </summary>
    public (decimal Total, decimal Profit, int Count) GetFinancialSummary(DateTime from, DateTime to)
    {
        using var conn = Open();

        // ── Time revenue ──────────────────────────────────────────────────
        using var cmd = conn.CreateCommand();
        // Only sessions with Status=1 that are not hidden are counted, and product charges are
        // subtracted out. For example, TotalCost 15 with ProductsCost 5 adds 10 to the total.
        // COALESCE makes SUM return 0 instead of NULL when no session matches, so GetDecimal never
        // reads a null.
        cmd.CommandText = @"
                SELECT COALESCE(SUM(TotalCost-ProductsCost),0), COUNT(*) FROM Sessions
                WHERE Status=1 AND StartTime>=@from AND StartTime<=@to
                  AND COALESCE(IsHidden,0)=0";
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to", to.ToString("o"));
        using var r = cmd.ExecuteReader();
        r.Read();
        var total = r.GetDecimal(0);
        var cnt = r.GetInt32(1);
        // The first reader is closed before the second command runs on the same connection.
        r.Close();

        // ── Actual product profit ─────────────────────────────────────────
        // SUM((UnitPrice - CostPrice) * Quantity) per product sold in this period.
        // For products with no CostPrice set (CostPrice=0), profit = full UnitPrice*Qty.
        using var cmd2 = conn.CreateCommand();
        cmd2.CommandText = @"
                SELECT COALESCE(SUM((sp.UnitPrice - COALESCE(p.CostPrice,0)) * sp.Quantity),0)
                FROM SessionProducts sp
                LEFT JOIN Products p  ON p.Id=sp.ProductId
                WHERE sp.AddedAt>=@from AND sp.AddedAt<=@to
                  AND COALESCE(sp.IsVoid,0)=0";
        cmd2.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd2.Parameters.AddWithValue("@to", to.ToString("o"));
        var prodObj = cmd2.ExecuteScalar();
        // Profit is read with ExecuteScalar rather than a reader, and a null result falls back to
        // 0.
        var profit = prodObj != null ? Convert.ToDecimal(prodObj) : 0m;

        return (total, profit, cnt);
    }

    /// <summary>
    /// Returns the highest ActiveSessions value recorded in the range, or 0 when there are no
    /// snapshots in it.
    /// </summary>
    public int GetPeakActiveSessions(DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(ActiveSessions),0) FROM TrafficSnapshots WHERE SnapshotTime>=@from AND SnapshotTime<=@to";
        // Snapshot times are stored as "yyyy-MM-dd HH:mm:ss" text, not ISO, so the bounds use the
        // same pattern for the text comparison to order correctly.
        cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd HH:mm:ss"));
        var obj = cmd.ExecuteScalar();
        return obj != null ? Convert.ToInt32(obj) : 0;
    }
    /// <summary>
    /// Records one sample of active sessions and connected clients, stamped with the local clock at
    /// second precision.
    /// </summary>
    public void AddTrafficSnapshot(int activeSessions, int connectedClients)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO TrafficSnapshots (SnapshotTime, ActiveSessions, ConnectedClients) VALUES (@ts, @active, @clients)";
        cmd.Parameters.AddWithValue("@ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@active", activeSessions);
        cmd.Parameters.AddWithValue("@clients", connectedClients);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every snapshot from the last `days` days, oldest first. The cutoff is computed from
    /// the local clock at call time, so the default of 7 keeps a rolling week.
    /// </summary>
    public List<TrafficSnapshot> GetTrafficSnapshots(int days = 7)
    {
        var list  = new List<TrafficSnapshot>();
        var since = DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,SnapshotTime,ActiveSessions,ConnectedClients FROM TrafficSnapshots WHERE SnapshotTime>=@since ORDER BY SnapshotTime";
        cmd.Parameters.AddWithValue("@since", since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TrafficSnapshot {
                Id               = SafeInt(r,0),
                SnapshotTime     = ParseDt(r,1),
                ActiveSessions   = SafeInt(r,2),
                ConnectedClients = SafeInt(r,3) });
        return list;
    }

    /// <summary>
    /// Incremental version of GetTrafficSnapshots: only rows with an Id above sinceId are returned,
    /// and they still have to fall inside the rolling window. Passing the largest Id already held
    /// fetches only new samples. Results are ordered by time, not by Id.
    /// </summary>
    public List<TrafficSnapshot> GetTrafficSnapshotsSince(int sinceId, int days = 7)
    {
        var list  = new List<TrafficSnapshot>();
        var since = DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Id,SnapshotTime,ActiveSessions,ConnectedClients FROM TrafficSnapshots WHERE Id>@sid AND SnapshotTime>=@since ORDER BY SnapshotTime";
        cmd.Parameters.AddWithValue("@sid",   sinceId);
        cmd.Parameters.AddWithValue("@since", since);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TrafficSnapshot {
                Id               = SafeInt(r,0),
                SnapshotTime     = ParseDt(r,1),
                ActiveSessions   = SafeInt(r,2),
                ConnectedClients = SafeInt(r,3) });
        return list;
    }

    /// <summary>
    /// Inserts a wish with status 'Pending' and returns its new row id. The INSERT and
    /// last_insert_rowid run in one command on the same connection, so the id belongs to this
    /// insert.
    /// </summary>
    public int AddGameWish(GameWishInfo wish)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO GameWishes (MemberId,MemberName,GameName,Notes,RequestedAt,Status)
                VALUES(@mid,@mn,@gn,@nt,@ra,'Pending'); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@mid", wish.MemberId);
        cmd.Parameters.AddWithValue("@mn",  wish.MemberName);
        cmd.Parameters.AddWithValue("@gn",  wish.GameName);
        // A null Notes is stored as SQL NULL, and GetGameWishes reads it back as null.
        cmd.Parameters.AddWithValue("@nt",  (object?)wish.Notes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ra",  DateTime.Now.ToString("o"));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// With no status filter, only the 200 most recent wishes are returned. Filtering by status
    /// returns every match, newest first.
    /// </summary>
    public List<GameWishInfo> GetGameWishes(string? status = null)
    {
        var list = new List<GameWishInfo>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = status == null
            ? "SELECT * FROM GameWishes ORDER BY RequestedAt DESC LIMIT 200"
            : "SELECT * FROM GameWishes WHERE Status=@s ORDER BY RequestedAt DESC";
        if (status != null) cmd.Parameters.AddWithValue("@s", status);
        using var r = cmd.ExecuteReader();
        // Columns are looked up by name because the query uses SELECT *, so the column order in
        // the table does not matter here. RequestedAt is parsed from the ISO text written by
        // AddGameWish.
        while (r.Read()) list.Add(new GameWishInfo {
            Id = r.GetInt32(r.GetOrdinal("Id")), MemberId = r.GetInt32(r.GetOrdinal("MemberId")),
            MemberName = r.GetString(r.GetOrdinal("MemberName")), GameName = r.GetString(r.GetOrdinal("GameName")),
            Notes = r.IsDBNull(r.GetOrdinal("Notes")) ? null : r.GetString(r.GetOrdinal("Notes")),
            RequestedAt = DateTime.Parse(r.GetString(r.GetOrdinal("RequestedAt"))),
            Status = r.GetString(r.GetOrdinal("Status")) });
        return list;
    }

    /// <summary>
    /// Sets any status string without checking the current one. An unknown id changes no rows and
    /// raises no error.
    /// </summary>
    public void UpdateGameWishStatus(int id, string status)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE GameWishes SET Status=@s WHERE Id=@id";
        cmd.Parameters.AddWithValue("@s",  status);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Status 0 is the pending state that AddGiftRequest writes. These are listed oldest first so
    /// they can be handled in arrival order.
    /// </summary>
    public List<GiftRequest> GetPendingGiftRequests()
    {
        var list = new List<GiftRequest>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The two LEFT JOINs add sender and recipient usernames as columns 10 and 11, and COALESCE
        // turns a missing member into an empty string. ReadGiftRequest picks up these extra
        // columns only when they are present.
        cmd.CommandText = @"SELECT g.Id,g.FromMemberId,g.ToMemberId,g.OfferPackageId,g.OfferPackageName,
                g.Status,g.RequestedAt,g.ProcessedAt,g.ProcessedByEmployeeId,g.RejectionReason,
                COALESCE(fm.Username,''),COALESCE(tm.Username,'')
                FROM GiftRequests g
                LEFT JOIN Members fm ON fm.Id=g.FromMemberId
                LEFT JOIN Members tm ON tm.Id=g.ToMemberId
                WHERE g.Status=0 ORDER BY g.RequestedAt ASC";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadGiftRequest(r));
        return list;
    }

    /// <summary>
    /// Returns requests the member either sent or received, newest first. Only ten columns are
    /// selected, so the member names in the results stay empty.
    /// </summary>
    public List<GiftRequest> GetGiftRequestsForMember(int memberId)
    {
        var list = new List<GiftRequest>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id,FromMemberId,ToMemberId,OfferPackageId,OfferPackageName,
                Status,RequestedAt,ProcessedAt,ProcessedByEmployeeId,RejectionReason
                FROM GiftRequests WHERE FromMemberId=@mid OR ToMemberId=@mid
                ORDER BY RequestedAt DESC";
        cmd.Parameters.AddWithValue("@mid", memberId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadGiftRequest(r));
        return list;
    }

    /// <summary>
    /// Creates a request in the pending state (0) with an empty rejection reason and no processing
    /// data, and returns the new row id.
    /// </summary>
    public int AddGiftRequest(GiftRequest req)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO GiftRequests
                (FromMemberId,ToMemberId,OfferPackageId,OfferPackageName,Status,RequestedAt,RejectionReason)
                VALUES(@from,@to,@pkg,@name,0,@now,'');
                SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@from", req.FromMemberId);
        cmd.Parameters.AddWithValue("@to",   req.ToMemberId);
        cmd.Parameters.AddWithValue("@pkg",  req.OfferPackageId);
        cmd.Parameters.AddWithValue("@name", req.OfferPackageName);
        cmd.Parameters.AddWithValue("@now",  DateTime.Now.ToString("o"));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Moves a request from pending (0) to approved (1) and records the employee and time. The
    /// Status=0 guard means a request that was already approved or rejected is left unchanged.
    /// Because nothing is returned, a caller who needs to know the outcome has to re-read the
    /// request with GetGiftRequestById.
    /// </summary>
    public void ApproveGiftRequest(int giftRequestId, int employeeId)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"UPDATE GiftRequests SET
                Status=1, ProcessedAt=@now, ProcessedByEmployeeId=@emp
                WHERE Id=@id AND Status=0";
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@emp", employeeId);
        cmd.Parameters.AddWithValue("@id",  giftRequestId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Same guard as ApproveGiftRequest, but sets status 2 and stores the reason.
    /// </summary>
    public void RejectGiftRequest(int giftRequestId, int employeeId, string reason)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"UPDATE GiftRequests SET
                Status=2, ProcessedAt=@now, ProcessedByEmployeeId=@emp, RejectionReason=@reason
                WHERE Id=@id AND Status=0";
        cmd.Parameters.AddWithValue("@now",    DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@emp",    employeeId);
        // A null reason is stored as an empty string, matching the default written by
        // AddGiftRequest.
        cmd.Parameters.AddWithValue("@reason", reason ?? "");
        cmd.Parameters.AddWithValue("@id",     giftRequestId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row has this id. Member names are not selected, so they come back
    /// empty.
    /// </summary>
    public GiftRequest? GetGiftRequestById(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id,FromMemberId,ToMemberId,OfferPackageId,OfferPackageName,
                Status,RequestedAt,ProcessedAt,ProcessedByEmployeeId,RejectionReason
                FROM GiftRequests WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadGiftRequest(r) : null;
    }

    /// <summary>
    /// Shared by queries that select either ten or twelve columns. The FieldCount checks let the
    /// optional name columns be read only when the query supplied them.
    /// </summary>
    private static GiftRequest ReadGiftRequest(SqliteDataReader r) => new GiftRequest
    {
        Id                  = r.GetInt32(0),
        FromMemberId        = r.GetInt32(1),
        ToMemberId          = r.GetInt32(2),
        OfferPackageId      = r.GetInt32(3),
        OfferPackageName    = r.GetString(4),
        Status              = (GiftRequestStatus)r.GetInt32(5),
        RequestedAt         = r.IsDBNull(6) ? "" : r.GetString(6),
        ProcessedAt         = r.IsDBNull(7) ? null : r.GetString(7),
        ProcessedByEmployeeId = r.IsDBNull(8) ? null : r.GetInt32(8),
        RejectionReason     = r.IsDBNull(9) ? "" : r.GetString(9),
        FromMemberName      = r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetString(10) : "",
        ToMemberName        = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetString(11) : "",
    };

    /// <summary>
    /// Writes one activity row and echoes it to Serilog. Financial entries are logged at Warning
    /// level and all others at Information. Any exception is caught and logged as an error, so a
    /// failed write never reaches the caller.
    /// </summary>
    public void AddLog(ActivityLog log)
    {
        try
        {
            using var conn = Open();
            // Resolved on the same connection before the insert, so the stored username and the
            // logged username are the same value.
            var resolvedUsername = ResolveActivityLogMemberUsername(conn, log.MemberId, log.MemberUsername);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO ActivityLogs
                    (DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,
                     ComputerNumber,IpAddress,LogType,Action,Details,Note,
                     IsFinancial,Cost,UserBalance,ProductId,ProductCount,
                     PaymentMethod,IsPaid,PaidDateTime,IsVoid)
                    VALUES(@dt,@eid,@en,@mid,@mu,@cn,@ip,@lt,@a,@d,@n,
                           @fin,@cost,@bal,@pid,@pc,@pm,@paid,@pdt,@void)";
            cmd.Parameters.AddWithValue("@dt",  log.DateTime.ToString("o"));
            // Optional values are written as SQL NULL rather than a default, so reads can tell
            // "not set" apart from zero.
            cmd.Parameters.AddWithValue("@eid", log.EmployeeId.HasValue ? (object)log.EmployeeId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@en",  log.EmployeeName);
            cmd.Parameters.AddWithValue("@mid", log.MemberId.HasValue ? (object)log.MemberId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@mu",  resolvedUsername);
            cmd.Parameters.AddWithValue("@cn",  log.ComputerNumber);
            cmd.Parameters.AddWithValue("@ip",  log.IpAddress);
            cmd.Parameters.AddWithValue("@lt",  (int)log.LogType);
            cmd.Parameters.AddWithValue("@a",   log.Action);
            cmd.Parameters.AddWithValue("@d",   log.Details);
            cmd.Parameters.AddWithValue("@n",   log.Note ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@fin",  log.IsFinancial ? 1 : 0);
            cmd.Parameters.AddWithValue("@cost", log.Cost);
            cmd.Parameters.AddWithValue("@bal",  log.UserBalance.HasValue     ? (object)log.UserBalance.Value           : DBNull.Value);
            cmd.Parameters.AddWithValue("@pid",  log.ProductId.HasValue       ? (object)log.ProductId.Value             : DBNull.Value);
            cmd.Parameters.AddWithValue("@pc",   log.ProductCount.HasValue    ? (object)log.ProductCount.Value          : DBNull.Value);
            cmd.Parameters.AddWithValue("@pm",   log.PaymentMethod.HasValue   ? (object)(int)log.PaymentMethod.Value    : DBNull.Value);
            cmd.Parameters.AddWithValue("@paid", log.IsPaid    ? 1 : 0);
            cmd.Parameters.AddWithValue("@pdt",  log.PaidDateTime.HasValue    ? (object)log.PaidDateTime.Value.ToString("o") : DBNull.Value);
            cmd.Parameters.AddWithValue("@void", log.IsVoid    ? 1 : 0);
            cmd.ExecuteNonQuery();
            if (log.IsFinancial)
                Serilog.Log.Warning("[FINANCIAL] {Action} | Member:{Member} PC:{PC} Cost:{Cost} Paid:{Paid} Balance:{Balance}",
                    log.Action, resolvedUsername, log.ComputerNumber, log.Cost, log.IsPaid, log.UserBalance);
            else
                Serilog.Log.Information("[{Type}] {Action} | {Details} | Emp:{Employee} PC:{PC}",
                    log.LogType, log.Action, log.Details, log.EmployeeName, log.ComputerNumber);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Failed to write activity log: {Action}", log.Action); }
    }

    /// <summary>Activity row uses current <c>Members.Username</c> when <see cref="ActivityLog.MemberId"/> is set.</summary>
    private static string ResolveActivityLogMemberUsername(SqliteConnection conn, int? memberId, string? submittedUsername)
    {
        // When the entry has no member id, the submitted name is used as is, and a null name
        // becomes "".
        if (!memberId.HasValue)
            return submittedUsername ?? "";

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Username FROM Members WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", memberId.Value);
        // When a member id is set, the stored username replaces whatever was submitted. If no
        // member has that id, the result is "" even when a name was submitted.
        return cmd.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Returns null for an unknown id. Only some columns are copied into the result, so employee,
    /// computer, IP, details, note, product, payment and paid-time fields keep their default
    /// values.
    /// </summary>
    public ActivityLog? GetActivityLogById(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id,DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,
            ComputerNumber,IpAddress,LogType,Action,Details,Note,
            IsFinancial,Cost,UserBalance,ProductId,ProductCount,
            PaymentMethod,IsPaid,PaidDateTime,IsVoid FROM ActivityLogs WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new ActivityLog
        {
            Id             = SafeInt(r,0),
            DateTime       = ParseDt(r,1),
            MemberId       = r.IsDBNull(4) ? null : SafeInt(r,4),
            MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r,5),
            LogType        = (LogType)SafeInt(r,8),
            Action         = SafeStr(r,9),
            IsFinancial    = !r.IsDBNull(12) && SafeInt(r,12) == 1,
            Cost           = r.IsDBNull(13) ? 0 : SafeDecimal(r,13),
            UserBalance    = r.IsDBNull(14) ? null : (decimal?)SafeDecimal(r,14),
            IsPaid         = !r.IsDBNull(18) && SafeInt(r,18) == 1,
            IsVoid         = !r.IsDBNull(20) && SafeInt(r,20) == 1,
        };
    }

    /// <summary>
    /// Voided entries cannot be re-dated. The method returns false when the id is unknown or the
    /// entry is already void.
    /// </summary>
    public bool UpdateActivityLogDateTime(int id, DateTime newDate)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE ActivityLogs SET DateTime=@d WHERE Id=@id AND IsVoid=0";
        cmd.Parameters.AddWithValue("@d",  newDate.ToString("o"));
        cmd.Parameters.AddWithValue("@id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Voiding can happen only once: a second call on the same id changes no rows and returns
    /// false.
    /// </summary>
    public bool VoidActivityLog(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "UPDATE ActivityLogs SET IsVoid=1 WHERE Id=@id AND IsVoid=0";
        cmd.Parameters.AddWithValue("@id", id);
        return cmd.ExecuteNonQuery() > 0;
    }
}
