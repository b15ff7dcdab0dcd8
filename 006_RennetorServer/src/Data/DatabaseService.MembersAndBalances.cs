/*
 * Handles member data in SQLite: batch loaders, a row mapper, and commands that create, edit and
 * adjust member rows. The private batch loaders run one grouped query each on a connection the
 * caller supplies, so several can share it, and return per-member maps. ReadMember turns a Members
 * row into a Member. Each public method opens its own connection through Open and disposes it
 * before returning. Balance and TotalSpent changes are computed inside the UPDATE statement
 * itself, except DeductBalanceClamped, which reads and then writes inside one serializable
 * transaction.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;
using System.Data;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ══════════════════════════════════════════════════════════════════════
    // MEMBERS
    // ══════════════════════════════════════════════════════════════════════

    /// <summary>Single query loading the ids of all members with an open session.</summary>
    private HashSet<int> BatchLoadLoggedInMemberIds(SqliteConnection conn)
    {
        // Only session rows with Status 0, no EndTime and a non-null MemberId count, so GetInt32
        // never meets a null; the set holds each member id once.
        var result = new HashSet<int>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT MemberId FROM Sessions WHERE Status=0 AND EndTime IS NULL AND MemberId IS NOT NULL";
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(r.GetInt32(0));
        return result;
    }

    /// <summary>Single query loading the ids of all members that have notes.</summary>
    private HashSet<int> BatchLoadMembersWithNotes(SqliteConnection conn)
    {
        var result = new HashSet<int>();
        using var cmd = conn.CreateCommand();
        // COALESCE makes a null IsDeleted count as not deleted, so those notes still mark their
        // member.
        cmd.CommandText = "SELECT DISTINCT MemberId FROM MemberNotes WHERE COALESCE(IsDeleted,0)=0";
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(r.GetInt32(0));
        return result;
    }

    /// <summary>
    /// Single-member form of BatchLoadMembersWithNotes with the same deletion filter; EXISTS yields
    /// 1 or 0, which is converted and compared to 1.
    /// </summary>
    private bool MemberHasNotes(SqliteConnection conn, int memberId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM MemberNotes WHERE MemberId=@id AND COALESCE(IsDeleted,0)=0)";
        cmd.Parameters.AddWithValue("@id", memberId);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Remaining credit per member is the sum of Amount minus AmountUsed over non-voided rows,
    /// rounded to 4 places. For example, rows (2.5, used 1) and (1.0, used 0) give 2.5. Members
    /// with no such rows are absent from the map, so callers must supply their own default.
    /// </summary>
    private Dictionary<int, decimal> BatchLoadTimeBalances(SqliteConnection conn)
    {
        var result = new Dictionary<int, decimal>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT MemberId, COALESCE(SUM(Amount - AmountUsed), 0)
                FROM MemberTimeCredits
                WHERE COALESCE(IsVoided, 0) = 0
                GROUP BY MemberId";
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.GetInt32(0)] = Math.Round(r.GetDecimal(1), 4);
        return result;
    }

    /// <summary>Computes the outstanding amount of all members using batch queries.
    /// Uses the most recent open session per member as the anchor for the session query,
    /// and covers session products, offers and time credits.</summary>
    private Dictionary<int, decimal> BatchLoadOutstandings(SqliteConnection conn)
    {
        // Load only the most recent open session per member
        var sessionIds = new Dictionary<int, int>(); // sessionId → memberId
        // MAX(Id) keeps one UserSessions row per member, so both maps are one-to-one. sessionIds
        // maps session rows found later back to their member, and activeSessionIds supplies the
        // member list for the offer and credit queries.
        var activeSessionIds = new Dictionary<int, int>(); // memberId → sessionId
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT MemberId, MAX(Id) FROM UserSessions WHERE Status=0 GROUP BY MemberId";
            using var r = cmd.ExecuteReader();
            while (r.Read()) { var mid = r.GetInt32(0); var sid = r.GetInt32(1); activeSessionIds[mid] = sid; sessionIds[sid] = mid; }
        }
        // Members without a Status 0 UserSessions row never get an entry, and returning here also
        // keeps the later IN lists from being empty.
        if (sessionIds.Count == 0) return new Dictionary<int, decimal>();

        // The ids come from GetInt32, so the comma lists hold only integers; they are spliced
        // straight into the IN clauses below.
        var sessionIdCsv   = string.Join(",", sessionIds.Keys);
        var memberIdsCsv   = string.Join(",", activeSessionIds.Keys);

        // Accumulate totalUnpaid and totalPaid per member
        var totals = new Dictionary<int, (decimal unpaid, decimal paid)>();
        // TryGetValue leaves cur at (0, 0) for a member not yet seen, so the first call starts
        // from zero and later calls sum across all four sources.
        void Add(int mid, decimal uns, decimal pd)
        {
            totals.TryGetValue(mid, out var cur);
            totals[mid] = (cur.unpaid + uns, cur.paid + pd);
        }

        // Sessions
        using (var cmd = conn.CreateCommand())
        {
            // For each user session, column 1 is the time cost (TotalCost minus ProductsCost) of
            // non-void rows whose Status is not 0. Column 2 takes the first matching WHEN: a paid
            // row counts in full, otherwise the wallet, bonus and time-balance deductions recorded
            // for that session are capped at its cost by MIN. Example: cost 10, products 4,
            // deductions 5 gives unpaid 6, paid 5.
            cmd.CommandText = $@"SELECT UserSessionId,
                    COALESCE(SUM(CASE WHEN COALESCE(IsVoid,0)=0 AND Status!=0 THEN TotalCost-COALESCE(ProductsCost,0) ELSE 0 END),0),
                    COALESCE(SUM(CASE
                        WHEN COALESCE(IsVoid,0)=0 AND COALESCE(IsPaid,0)=1 THEN TotalCost-COALESCE(ProductsCost,0)
                        WHEN COALESCE(IsVoid,0)=0 AND Status!=0 THEN MIN(TotalCost-COALESCE(ProductsCost,0),
                            COALESCE((SELECT SUM(ft.BalanceDeducted+ft.BonusDeducted+ft.TimeBalanceDeducted)
                                      FROM FinancialTransactions ft WHERE ft.SessionId=Sessions.Id), 0))
                        ELSE 0 END),0)
                FROM Sessions
                WHERE UserSessionId IN (" + sessionIdCsv + ")\n                GROUP BY UserSessionId";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Session ids missing from the map are skipped, so only the selected session per
                // member contributes.
                var usid = r.GetInt32(0); if (!sessionIds.TryGetValue(usid, out var mid)) continue;
                Add(mid, r.GetDecimal(1), r.GetDecimal(2));
            }
        }

        // Session products (matched by UserSessionId)
        using (var cmd = conn.CreateCommand())
        {
            // A product line reaches its user session either through its own UserSessionId or
            // through its Sessions row. The LEFT JOIN keeps lines with no Sessions row, and the
            // s.Status IS NULL test lets them count. Amounts are TotalPrice minus DiscountApplied,
            // and only IsPaid lines go into the paid column.
            cmd.CommandText = @"SELECT COALESCE(sp.UserSessionId, s.UserSessionId),
                    COALESCE(SUM(CASE WHEN COALESCE(sp.IsVoid,0)=0 AND (s.Status IS NULL OR s.Status!=0) THEN sp.TotalPrice-COALESCE(sp.DiscountApplied,0) ELSE 0 END),0),
                    COALESCE(SUM(CASE WHEN COALESCE(sp.IsVoid,0)=0 AND COALESCE(sp.IsPaid,0)=1 AND (s.Status IS NULL OR s.Status!=0) THEN sp.TotalPrice-COALESCE(sp.DiscountApplied,0) ELSE 0 END),0)
                FROM SessionProducts sp
                LEFT JOIN Sessions s ON s.Id=sp.SessionId
                WHERE COALESCE(sp.UserSessionId, s.UserSessionId) IN (" + sessionIdCsv + ")\n                GROUP BY COALESCE(sp.UserSessionId, s.UserSessionId)";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Guards GetInt32 against a null group key when neither session id is known.
                if (r.IsDBNull(0)) continue;
                var usid = r.GetInt32(0); if (!sessionIds.TryGetValue(usid, out var mid)) continue;
                Add(mid, r.GetDecimal(1), r.GetDecimal(2));
            }
        }

        // Member offers
        using (var cmd = conn.CreateCommand())
        {
            // Offers are keyed by member directly, and only Status 0 rows are read. The full
            // AssignedPrice goes to unpaid and the paid ones also to paid, with a null price
            // counting as 0.
            cmd.CommandText = @"SELECT MemberId,
                    COALESCE(SUM(COALESCE(AssignedPrice,0)),0),
                    COALESCE(SUM(CASE WHEN COALESCE(IsPaid,0)=1 THEN COALESCE(AssignedPrice,0) ELSE 0 END),0)
                FROM MemberOffers WHERE MemberId IN (" + memberIdsCsv + ") AND Status=0\n                GROUP BY MemberId";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Add(r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(2));
        }

        // Time credits — prefer UserSessionId, fall back to MemberId for records without one
        using (var cmd = conn.CreateCommand())
        {
            // A credit counts if it belongs to the selected session or has no session and belongs
            // to a selected member; credits tied to another session of the same member are left
            // out. IsVoided=0 and IsPaid=1 are compared without COALESCE, so null flags match
            // neither test.
            cmd.CommandText = $@"SELECT MemberId,
                    COALESCE(SUM(Amount),0),
                    COALESCE(SUM(CASE WHEN IsPaid=1 THEN Amount ELSE 0 END),0)
                FROM MemberTimeCredits
                WHERE IsVoided=0
                  AND (UserSessionId IN ({sessionIdCsv}) OR (UserSessionId IS NULL AND MemberId IN ({memberIdsCsv})))
                GROUP BY MemberId";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Add(r.GetInt32(0), r.GetDecimal(1), r.GetDecimal(2));
        }

        // The outstanding amount is unpaid minus paid, floored at zero, so overpayment never shows
        // as negative. For example, unpaid 16 and paid 20 gives 0. A member whose sources all sum
        // to zero still gets an entry of 0.
        var result = new Dictionary<int, decimal>();
        foreach (var (memberId, (unpaid, paid)) in totals)
            result[memberId] = Math.Max(0, unpaid - paid);
        return result;
    }

    /// <summary>
    /// Compares the month-day part of BirthDate with today's. SQLite evaluates 'now' in UTC, and a
    /// BirthDate strftime cannot parse yields null and never matches. Only active members that are
    /// not deleted are returned.
    /// </summary>
    public List<Member> GetMembersWithBirthdayToday()
    {
        var list = new List<Member>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT * FROM Members
                WHERE BirthDate IS NOT NULL AND strftime('%m-%d', BirthDate) = strftime('%m-%d','now')
                  AND (IsDeleted=0 OR IsDeleted IS NULL) AND IsActive=1";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadMember(r));
        return list;
    }

    /// <summary>
    /// GetOrdinal throws when the column is absent. That becomes false with ordinal -1, so
    /// ReadMember can accept rows that lack the optional columns.
    /// </summary>
    private static bool TryCol(SqliteDataReader r, string name, out int ordinal)
    {
        try { ordinal = r.GetOrdinal(name); return true; }
        catch { ordinal = -1; return false; }
    }

    /// <summary>
    /// The first fields are read by fixed position (0–6 and 8), so this relies on the column order
    /// of SELECT * from Members. The remaining fields are read by name: the named columns fetched
    /// here must exist or GetOrdinal throws, while those probed through TryCol keep the Member
    /// defaults when absent or null.
    /// </summary>
    private static Member ReadMember(SqliteDataReader r)
    {
        var oDate = r.GetOrdinal("CreatedAt");
        var oLogin = r.GetOrdinal("LastLogin");
        var oActive = r.GetOrdinal("IsActive");
        var oLocked = r.GetOrdinal("IsLocked");
        var oFirst = r.GetOrdinal("IsFirstLogin");
        var oReset = r.GetOrdinal("NeedsPasswordReset");
        var oProf = r.GetOrdinal("NeedsProfileUpdate");
        var oNotes = r.GetOrdinal("Notes");
        var oMins = r.GetOrdinal("TotalMinutesUsed");
        var oMaxDebt = r.GetOrdinal("MaxDebt");

        // A null UserGroupId falls back to 1, the same default AddMember writes. Null flag columns
        // read as false, and a null LastLogin stays null.
        var m = new Member
        {
            Id = SafeInt(r, 0),
            Username = SafeStr(r, 1),
            PasswordHash = SafeStr(r, 2),
            FullName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
            Phone = r.IsDBNull(4) ? "" : SafeStr(r, 4),
            Balance = SafeDecimal(r, 5),
            TotalSpent = SafeDecimal(r, 6),
            UserGroupId = r.IsDBNull(8) ? 1 : SafeInt(r, 8),
            CreatedAt = ParseDt(r, oDate),
            LastLogin = r.IsDBNull(oLogin) ? null : ParseDt(r, oLogin),
            IsActive = SafeInt(r, oActive) == 1,
            IsLocked = !r.IsDBNull(oLocked) && SafeInt(r, oLocked) == 1,
            IsFirstLogin = !r.IsDBNull(oFirst) && SafeInt(r, oFirst) == 1,
            NeedsPasswordReset = !r.IsDBNull(oReset) && SafeInt(r, oReset) == 1,
            NeedsProfileUpdate = !r.IsDBNull(oProf) && SafeInt(r, oProf) == 1,
            Notes = r.IsDBNull(oNotes) ? "" : SafeStr(r, oNotes),
            TotalMinutesUsed = r.IsDBNull(oMins) ? 0 : SafeInt(r, oMins),
            // Per-member MaxDebt (0 when not set)
            MaxDebt = r.IsDBNull(oMaxDebt) ? 0m : SafeDecimal(r, oMaxDebt),
        };
        // Balances read here are rounded to 4 places, matching the ROUND(…, 4) used by the balance
        // updates below.
        if (TryCol(r, "IsGuest", out int oGuest) && !r.IsDBNull(oGuest)) m.IsGuest = r.GetInt32(oGuest) == 1;
        if (TryCol(r, "MouseSpeed", out int oMS) && !r.IsDBNull(oMS)) m.MouseSpeed = r.GetInt32(oMS);
        if (TryCol(r, "BonusBalance", out int oBB) && !r.IsDBNull(oBB)) m.BonusBalance = Math.Round(r.GetDecimal(oBB), 4);
        if (TryCol(r, "TimeBalance", out int oTB) && !r.IsDBNull(oTB)) m.TimeBalance = Math.Round(r.GetDecimal(oTB), 4);
        if (TryCol(r, "BirthDate", out int oBD) && !r.IsDBNull(oBD)) m.BirthDate = r.GetString(oBD);
        if (TryCol(r, "LeaderboardOptOut", out int oLB) && !r.IsDBNull(oLB)) m.LeaderboardOptOut = r.GetInt32(oLB) == 1;
        if (TryCol(r, "AccentColor", out int oAC) && !r.IsDBNull(oAC)) m.AccentColor = r.GetString(oAC);
        if (TryCol(r, "RulesAccepted", out int oRA) && !r.IsDBNull(oRA)) m.RulesAccepted = r.GetInt32(oRA) == 1;
        return m;
    }

    /// <summary>
    /// The NOCASE check treats names differing only in case as duplicates, and a duplicate throws
    /// rather than returning a status.
    /// </summary>
    public int AddMember(Member member, string password, bool firstLoginOnly = false)
    {
        using var conn = Open();
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT COUNT(*) FROM Members WHERE Username=@u COLLATE NOCASE";
            chk.Parameters.AddWithValue("@u", member.Username);
            if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
                throw new InvalidOperationException($"A user with username '{member.Username}' already exists.");
        }
        using var cmd = conn.CreateCommand();
        // New rows start with TotalSpent 0, IsActive 1, both reset flags 0 and empty notes.
        // last_insert_rowid in the same command returns the new Id.
        cmd.CommandText = @"INSERT INTO Members
                (Username,PasswordHash,FullName,Phone,Balance,TotalSpent,UserGroupId,CreatedAt,IsActive,IsFirstLogin,NeedsPasswordReset,NeedsProfileUpdate,Notes,BirthDate)
                VALUES(@u,@p,@fn,@ph,@b,0,@ug,@ca,1,@fl,0,0,'',@bd); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@u", member.Username);
        // With firstLoginOnly the hash stays empty and IsFirstLogin is set, leaving the real
        // password to CompleteFirstLogin.
        cmd.Parameters.AddWithValue("@p", firstLoginOnly ? "" : HashPassword(password));
        cmd.Parameters.AddWithValue("@fn", member.FullName);
        cmd.Parameters.AddWithValue("@ph", member.Phone);
        cmd.Parameters.AddWithValue("@b", member.Balance);
        // A group id of zero or less is stored as 1.
        cmd.Parameters.AddWithValue("@ug", member.UserGroupId > 0 ? member.UserGroupId : 1);
        // Stored as a round-trip ("o") string of local time.
        cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@fl", firstLoginOnly ? 1 : 0);
        cmd.Parameters.AddWithValue("@bd", (object?)member.BirthDate ?? DBNull.Value);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Reports a clash as (false, message) instead of throwing. The member's own row is excluded,
    /// so changing only the case of one's own name passes.
    /// </summary>
    public (bool success, string message) ChangeUsername(int memberId, string newUsername)
    {
        using var conn = Open();
        using var chk = conn.CreateCommand();
        chk.CommandText = "SELECT COUNT(*) FROM Members WHERE Username=@u COLLATE NOCASE AND Id != @id";
        chk.Parameters.AddWithValue("@u", newUsername);
        chk.Parameters.AddWithValue("@id", memberId);
        if (Convert.ToInt32(chk.ExecuteScalar()) > 0)
            return (false, $"Username '{newUsername}' is already taken.");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET Username=@u WHERE Id=@id";
        cmd.Parameters.AddWithValue("@u", newUsername);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
        return (true, "");
    }

    /// <summary>
    /// Username, password, balances, group and the login flags are left untouched; each has its own
    /// method.
    /// </summary>
    public void UpdateMember(Member m)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE Members SET FullName=@fn,Phone=@ph,IsActive=@ia,Notes=@n,BirthDate=@bd WHERE Id=@id";
        cmd.Parameters.AddWithValue("@fn", m.FullName);
        cmd.Parameters.AddWithValue("@ph", m.Phone);
        cmd.Parameters.AddWithValue("@ia", m.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@n", m.Notes);
        cmd.Parameters.AddWithValue("@bd", (object?)m.BirthDate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", m.Id);
        cmd.ExecuteNonQuery();
    }

    public void SetMemberLocked(int id, bool locked)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET IsLocked=@l WHERE Id=@id";
        cmd.Parameters.AddWithValue("@l", locked ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void ResetMemberPassword(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Clears the hash and sets NeedsPasswordReset; CompleteFirstLogin later stores a new hash
        // and clears both this flag and IsFirstLogin.
        cmd.CommandText = "UPDATE Members SET PasswordHash='',NeedsPasswordReset=1 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ── Needs Profile Update ──────────────────────────────────────────────────
    public void SetMemberNeedsProfileUpdate(int id, bool needs)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET NeedsProfileUpdate=@v WHERE Id=@id";
        cmd.Parameters.AddWithValue("@v", needs ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    // ── Assign a UserGroup to a member (Members.UserGroupId) ─────────────────
    public void SetMemberUserGroup(int memberId, int groupId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET UserGroupId=@g WHERE Id=@id";
        cmd.Parameters.AddWithValue("@g", groupId);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }

    // ── Complete first login (set real name, phone, and new password) ─────────
    /// <param name="birthDate">Optional birth date for birthday helper queries. Pass null to skip.</param>
    public void CompleteFirstLogin(int id, string fullName, string phone, string password, string? birthDate = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // COALESCE keeps the stored BirthDate when birthDate is null, so omitting it never erases
        // one.
        cmd.CommandText = "UPDATE Members SET FullName=@fn,Phone=@ph,PasswordHash=@pw,IsFirstLogin=0,NeedsPasswordReset=0,BirthDate=COALESCE(@bd,BirthDate) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@fn", fullName);
        cmd.Parameters.AddWithValue("@ph", phone);
        cmd.Parameters.AddWithValue("@pw", HashPassword(password));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@bd", (object?)birthDate ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void AddBalance(int id, decimal amount)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // There is no range check: a negative amount lowers the balance, and an unknown id
        // silently updates no row.
        cmd.CommandText = "UPDATE Members SET Balance=ROUND(Balance+@a, 4) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Atomic conditional withdrawal.  Rejects the operation if
    /// balance − amount &lt; 0.  Returns true if the withdrawal was applied.
    /// </summary>
    public bool WithdrawBalance(int id, decimal amount)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The balance test sits in the WHERE clause, so check and update are one statement. With
        // balance 5 and amount 7 no row matches and the method returns false, as it also does for
        // an unknown id.
        cmd.CommandText = "UPDATE Members SET Balance=ROUND(CAST(Balance AS REAL)-@a, 4) WHERE Id=@id AND CAST(Balance AS REAL)>=@a";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", id);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Unconditional deduction for debt scenarios.
    /// Always applies the deduction regardless of current balance (allows negative).
    /// For a checked withdrawal use <see cref="WithdrawBalance"/>.
    /// </summary>
    public void DeductBalance(int id, decimal amount)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // The balance may go below zero here.
        cmd.CommandText = "UPDATE Members SET Balance=ROUND(Balance-@a, 4) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overdraft closure: reads the current wallet balance, computes the amount
    /// actually absorbed (clampedAmount = min(balanceBefore, requestedAmount)), and
    /// deducts only that amount so the balance does not drop below zero.
    /// Returns the clamped amount that was actually deducted.
    /// Uses a serializable read-then-write inside an explicit transaction.
    /// Without clampAtZero the full amount is deducted unconditionally.
    /// </summary>
    public decimal DeductBalanceClamped(int id, decimal amount, bool clampAtZero)
    {
        // Zero or negative amounts change nothing and return 0 before any connection opens.
        if (amount <= 0m) return 0m;
        if (!clampAtZero)
        {
            DeductBalance(id, amount);
            return amount;
        }

        using var conn = Open();
        // The read and the write share this transaction, so the clamp is computed from the balance
        // that is actually updated.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        decimal balanceBefore;
        using (var read = conn.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "SELECT COALESCE(CAST(Balance AS REAL), 0) FROM Members WHERE Id=@id";
            read.Parameters.AddWithValue("@id", id);
            var obj = read.ExecuteScalar();
            // A missing member reads as balance 0, which makes the clamp 0 so nothing is written.
            balanceBefore = obj is DBNull or null ? 0m : Convert.ToDecimal(obj);
        }
        // A negative balance is floored to 0 before clamping. Balance 3 with amount 5 deducts 3
        // and leaves 0, while balance -2 deducts nothing.
        var clamped = Math.Min(Math.Max(0m, balanceBefore), amount);
        if (clamped > 0m)
        {
            using var write = conn.CreateCommand();
            write.Transaction = tx;
            write.CommandText = "UPDATE Members SET Balance=ROUND(Balance-@a, 4) WHERE Id=@id";
            write.Parameters.AddWithValue("@a", clamped);
            write.Parameters.AddWithValue("@id", id);
            write.ExecuteNonQuery();
        }
        // Commits even when nothing was written, which ends the transaction.
        tx.Commit();
        return clamped;
    }

    /// <summary>
    /// Increments the TotalSpent lifetime accumulator for a member by the given amount.
    /// </summary>
    public void IncrementMemberTotalSpent(int id, decimal amount)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // COALESCE treats a null TotalSpent as 0 before adding.
        cmd.CommandText = "UPDATE Members SET TotalSpent=ROUND(COALESCE(CAST(TotalSpent AS REAL),0)+@a, 4) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    public void DecrementMemberTotalSpent(int id, decimal amount)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // MAX(0, …) floors the result, so TotalSpent 3 minus 5 becomes 0 rather than -2.
        cmd.CommandText = "UPDATE Members SET TotalSpent=MAX(0, ROUND(COALESCE(CAST(TotalSpent AS REAL),0)-@a, 4)) WHERE Id=@id";
        cmd.Parameters.AddWithValue("@a", amount);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
