/*
 * Stores and reads member data in SQLite: login and logout times, balance transfers, soft
 * deletion, per-member settings, staff notes, per-computer guest accounts, milestone definitions
 * and per-member milestone award records. Most methods open their own connection through Open()
 * and run one parameterized command, so calls share no state beyond the database. Only
 * TransferBalance groups its statements in a transaction. Milestone handling spans three parts:
 * GetTriggeredMilestones picks the active configs a member's totals reach. The
 * MemberMilestoneAwards rows hold award counts and spend/minute baselines, which
 * PreAwardMilestoneToExistingMembers seeds with count 0.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;
namespace Rennetor.Server.Data;
public partial class DatabaseService
{
    /// <summary>
    /// Stamps LastLogin with the current local time. An unknown id matches no row and the call
    /// quietly does nothing.
    /// </summary>
    public void UpdateMemberLastLogin(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET LastLogin=@t WHERE Id=@id";
        // The "o" format of a local DateTime gives round-trip ISO 8601 text that includes the UTC
        // offset, so the value stays parseable as text in SQLite.
        cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Stamps LastLogout in the same way and format as UpdateMemberLastLogin.
    /// </summary>
    public void UpdateMemberLastLogout(int id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET LastLogout=@t WHERE Id=@id";
        cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves amount from one member's Balance to another's inside one transaction, so both updates
    /// commit together or neither does. It reports failure through the returned tuple and does not
    /// throw.
    /// </summary>
    public (bool ok, string error) TransferBalance(int fromMemberId, int toMemberId, decimal amount,
        decimal sessionCost = 0m)
    {
        using var conn = Open();
        using var txn = conn.BeginTransaction();
        try
        {
            using var deduct = conn.CreateCommand();
            deduct.Transaction = txn;
            // The source must be non-deleted and must pass two numeric checks on REAL casts.
            // Example: Balance 10, TimeBalance 3, amount 8, sessionCost 6 passes 10>=8 but fails
            // 13>=14, so the row is not updated.
            deduct.CommandText = """
                UPDATE Members SET Balance=Balance-@a
                WHERE Id=@id AND CAST(Balance AS REAL)>=@a AND CAST(Balance AS REAL)+CAST(TimeBalance AS REAL)>=@a+@sc
                  AND (IsDeleted=0 OR IsDeleted IS NULL)
                """;
            deduct.Parameters.AddWithValue("@a", amount);
            deduct.Parameters.AddWithValue("@sc", sessionCost);
            deduct.Parameters.AddWithValue("@id", fromMemberId);
            // Zero affected rows covers a missing source id, a deleted source and too little
            // money; all three give the same "Insufficient balance." message.
            if (deduct.ExecuteNonQuery() == 0) { txn.Rollback(); return (false, "Insufficient balance."); }

            using var credit = conn.CreateCommand();
            credit.Transaction = txn;
            credit.CommandText = "UPDATE Members SET Balance=Balance+@a WHERE Id=@id AND (IsDeleted=0 OR IsDeleted IS NULL)";
            credit.Parameters.AddWithValue("@a", amount);
            credit.Parameters.AddWithValue("@id", toMemberId);
            // A missing or deleted destination rolls back the deduction already made, so the
            // source's balance is restored.
            if (credit.ExecuteNonQuery() == 0) { txn.Rollback(); return (false, "Destination member not found."); }

            txn.Commit();
            return (true, "");
        }
        catch (Exception ex)
        {
            // A failure in the rollback itself is swallowed so the caller still receives the first
            // exception's message.
            try { txn.Rollback(); } catch { }
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns 0 when no member has this id. Deleted members are not filtered out here.
    /// </summary>
    public decimal GetMemberBalance(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Balance FROM Members WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", memberId);
        var v = cmd.ExecuteScalar();
        return v != null ? Convert.ToDecimal(v) : 0m;
    }

    /// <summary>
    /// Looks up the member with the fixed username 'guestsales' and returns -1 when there is none,
    /// so callers must check for -1 before using the id.
    /// </summary>
    public int GetGuestSalesMemberId()
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM Members WHERE Username='guestsales' LIMIT 1";
        var v = cmd.ExecuteScalar();
        return v != null ? Convert.ToInt32(v) : -1;
    }

    /// <summary>
    /// Marks a member deleted and moves the original username into Notes. The username is then
    /// replaced by a unique one, so the old name can be registered again.
    /// </summary>
    public void DeleteMemberSoft(int id)
    {
        using var conn = Open();
        string? originalUsername;
        using (var read = conn.CreateCommand())
        {
            read.CommandText = "SELECT Username FROM Members WHERE Id=@id AND IsDeleted=0";
            read.Parameters.AddWithValue("@id", id);
            originalUsername = read.ExecuteScalar() as string;
        }
        // Rows whose IsDeleted is NULL do not match IsDeleted=0, so this returns early for them
        // just as for missing or already deleted members.
        if (originalUsername == null) return;

        // The "N" format writes the GUID as 32 hex digits without hyphens, giving a username that
        // cannot clash with another.
        var repl = $"del_{Guid.NewGuid():N}";
        var note = $"[Deleted account. Original username: {originalUsername}]";
        using var cmd = conn.CreateCommand();
        // An empty or NULL Notes gets the note alone; otherwise the note is appended after a
        // newline (char(10)). Repeating IsDeleted=0 in the WHERE clause means a row deleted
        // between the read and this update is left alone.
        cmd.CommandText = """
                UPDATE Members
                SET IsDeleted=1,
                    Username=@u,
                    Notes=CASE WHEN COALESCE(Notes,'')='' THEN @note ELSE Notes||char(10)||@note END
                WHERE Id=@id AND IsDeleted=0
                """;
        cmd.Parameters.AddWithValue("@u",    repl);
        cmd.Parameters.AddWithValue("@note", note);
        cmd.Parameters.AddWithValue("@id",   id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds a non-deleted guest by username, ignoring case, then hands its id to DeleteMemberSoft.
    /// An unknown name or a non-guest member leads to no change.
    /// </summary>
    public void SoftDeleteGuestMember(string guestUsername)
    {
        using var conn = Open();
        using var idCmd = conn.CreateCommand();
        idCmd.CommandText = "SELECT Id FROM Members WHERE Username=@u COLLATE NOCASE AND IsGuest=1 AND (IsDeleted=0 OR IsDeleted IS NULL)";
        idCmd.Parameters.AddWithValue("@u", guestUsername);
        var scalar = idCmd.ExecuteScalar();
        if (scalar == null) return;
        DeleteMemberSoft(Convert.ToInt32(scalar));
    }

    /// <summary>
    /// Stores the given MaxDebt as it is, with no range check.
    /// </summary>
    public void SetMemberMaxDebt(int memberId, decimal maxDebt)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET MaxDebt=@d WHERE Id=@id";
        cmd.Parameters.AddWithValue("@d", maxDebt);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }
    public void SetMemberMouseSpeed(int memberId, int speed)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET MouseSpeed=@s WHERE Id=@id";
        // Clamps the speed to 1..20 before storing: 0 becomes 1, 35 becomes 20 and 7 stays 7.
        cmd.Parameters.AddWithValue("@s", Math.Max(1, Math.Min(20, speed)));
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Sets the flag to 1; no method here sets it back.
    /// </summary>
    public void SetMemberRulesAccepted(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET RulesAccepted=1 WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }
    public void SetLeaderboardOptOut(int memberId, bool optOut)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET LeaderboardOptOut=@v WHERE Id=@id";
        // The bool is stored as the integer 1 or 0.
        cmd.Parameters.AddWithValue("@v", optOut ? 1 : 0);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }
    public void SetMemberAccentColor(int memberId, string? color)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Members SET AccentColor=@c WHERE Id=@id";
        // Null, empty or whitespace-only colors are stored as NULL, so GetMemberAccentColor
        // returns null for them and never blank text.
        cmd.Parameters.AddWithValue("@c", string.IsNullOrWhiteSpace(color)
            ? (object)DBNull.Value : color);
        cmd.Parameters.AddWithValue("@id", memberId);
        cmd.ExecuteNonQuery();
    }

    public string? GetMemberAccentColor(int memberId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT AccentColor FROM Members WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", memberId);
        var v = cmd.ExecuteScalar();
        // Returns null both when the member does not exist and when the column is NULL.
        return v == null || v == DBNull.Value ? null : v.ToString();
    }

    // ── Member notes ──────────────────────────────────────────────────────────

    public int AddMemberNote(MemberNote note)
    {
        // The INSERT and last_insert_rowid() run in one command on one connection, so the scalar
        // is the new note's id.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MemberNotes (MemberId,Note,CreatedByEmployeeId,CreatedByName,CreatedAt)
                VALUES(@mid,@n,@eid,@en,@ca); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@mid", note.MemberId);
        cmd.Parameters.AddWithValue("@n",   note.Note);
        // A null employee id is written as SQL NULL; GetMemberNotes maps it back to a null
        // CreatedByEmployeeId.
        cmd.Parameters.AddWithValue("@eid", note.CreatedByEmployeeId.HasValue ? (object)note.CreatedByEmployeeId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@en",  note.CreatedByName);
        // CreatedAt is set from the clock here, and any value already in note.CreatedAt is not
        // used.
        cmd.Parameters.AddWithValue("@ca",  DateTime.Now.ToString("o"));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void ClearMemberNotes(int memberId)
    {
        // "Clear" is the user's word for soft-delete — rows stay for audit but
        // GetMemberNotes filters on IsDeleted=0, so the UI sees an empty list.
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // COALESCE treats a NULL IsDeleted as not deleted, so those rows are hidden too.
        cmd.CommandText = "UPDATE MemberNotes SET IsDeleted=1 WHERE MemberId=@mid AND COALESCE(IsDeleted,0)=0";
        cmd.Parameters.AddWithValue("@mid", memberId);
        cmd.ExecuteNonQuery();
    }

    public List<MemberNote> GetMemberNotes(int memberId, int limit = 0)
    {
        var list = new List<MemberNote>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Notes come newest first by the text of CreatedAt. A limit of 0 or less adds no LIMIT
        // clause and returns every visible note; limit 5 returns at most five.
        cmd.CommandText = "SELECT * FROM MemberNotes WHERE MemberId=@id AND COALESCE(IsDeleted,0)=0 ORDER BY CreatedAt DESC" + (limit > 0 ? " LIMIT @lim" : "");
        cmd.Parameters.AddWithValue("@id", memberId);
        if (limit > 0) cmd.Parameters.AddWithValue("@lim", limit);
        using var r = cmd.ExecuteReader();
        // Columns are read by position from SELECT *, so the mapping depends on the table's column
        // order: Id, MemberId, Note, CreatedByEmployeeId, CreatedByName, CreatedAt.
        while (r.Read())
            list.Add(new MemberNote
            {
                Id                  = SafeInt(r, 0, 0),
                MemberId            = SafeInt(r, 1, 0),
                Note                = SafeStr(r, 2),
                CreatedByEmployeeId = r.IsDBNull(3) ? (int?)null : SafeInt(r, 3, 0),
                CreatedByName       = r.IsDBNull(4) ? "" : SafeStr(r, 4),
                CreatedAt           = ParseDt(r, 5),
            });
        return list;
    }

    public Member GetOrCreateGuestMember(int computerNumber, string computerName = "") // shared identity format lives in Helpers.GuestIdentity
    {
        // Blank computerName gives "Guest PC-07" for computer 7; D2 pads to at least two digits,
        // so 123 gives "Guest PC-123".
        var username = Rennetor.Shared.Helpers.GuestIdentity.UsernameFor(computerNumber, computerName);
        var fullName = string.IsNullOrWhiteSpace(computerName)
            ? $"Guest PC-{computerNumber:D2}"
            : $"Guest {computerName}";

        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The lookup is exact and does not filter IsDeleted, so an existing row is returned as it
        // is. Its FullName is not refreshed.
        cmd.CommandText = "SELECT * FROM Members WHERE Username=@u";
        cmd.Parameters.AddWithValue("@u", username);
        using var r = cmd.ExecuteReader();
        if (r.Read()) return ReadMember(r);
        // The reader is closed before more commands run on this connection.
        r.Close();
        var guestGroupId = EnsureGuestUserGroup();

        using var ins = conn.CreateCommand();
        // A new guest starts with an empty password hash, zero balance and spend, and IsActive and
        // IsGuest set. The first-login, reset and profile flags are cleared, and the group id
        // comes from EnsureGuestUserGroup.
        ins.CommandText = @"INSERT INTO Members
                (Username,PasswordHash,FullName,Phone,Balance,TotalSpent,Type,UserGroupId,CreatedAt,IsActive,IsGuest,IsFirstLogin,NeedsPasswordReset,NeedsProfileUpdate,Notes)
                VALUES(@u,'',@fn,'',0,0,0,@gid,@ca,1,1,0,0,0,''); SELECT last_insert_rowid();";
        ins.Parameters.AddWithValue("@gid", guestGroupId);
        ins.Parameters.AddWithValue("@u", username);
        ins.Parameters.AddWithValue("@fn", fullName);
        ins.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
        var id = Convert.ToInt32(ins.ExecuteScalar());
        // Reloads the row so the returned Member reflects the stored defaults; the null-forgiving
        // operator assumes the row just inserted is found.
        return GetMemberById(id)!;
    }

    /// <summary>
    /// Existing guests are found by username and returned, so calling this again for the same
    /// computers creates no duplicate rows.
    /// </summary>
    public void EnsureAllGuestMembers(IEnumerable<(int number, string name)> computers)
    {
        foreach (var (number, name) in computers)
            GetOrCreateGuestMember(number, name);
    }

    /// <summary>
    /// Returns false only when the new username belongs to a non-guest member. A different guest
    /// with that name only gets its FullName changed. Otherwise the old guest is renamed, and true
    /// is returned even if no row matched.
    /// </summary>
    public bool RenameGuestMember(string oldUsername, string newUsername, string newFullName)
    {
        using var conn = Open();

        // Check if target username is already a registered (non-guest) member
        using var checkCmd = conn.CreateCommand();
        // Both comparisons ignore case and the old name is excluded, so a case-only change such as
        // pc-01 to PC-01 passes the check and goes on to the normal rename. When several rows
        // match, ExecuteScalar reads the first.
        checkCmd.CommandText = "SELECT IsGuest FROM Members WHERE Username=@nu COLLATE NOCASE AND Username<>@ou COLLATE NOCASE";
        checkCmd.Parameters.AddWithValue("@nu", newUsername);
        checkCmd.Parameters.AddWithValue("@ou", oldUsername);
        var existing = checkCmd.ExecuteScalar();
        if (existing != null)
        {
            if (Convert.ToInt32(existing) != 1) return false; // registered member, skip

            // Target is another guest account: only update its display name
            using var delCmd = conn.CreateCommand();
            // The account under oldUsername is left unchanged on this path.
            delCmd.CommandText = "UPDATE Members SET FullName=@fn WHERE Username=@nu COLLATE NOCASE";
            delCmd.Parameters.AddWithValue("@nu", newUsername);
            delCmd.Parameters.AddWithValue("@fn", newFullName);
            delCmd.ExecuteNonQuery();
            return true;
        }

        // Normal rename
        using var cmd = conn.CreateCommand();
        // Here oldUsername must match exactly, including case, and the row must be a guest.
        cmd.CommandText = "UPDATE Members SET Username=@nu, FullName=@fn WHERE Username=@ou AND IsGuest=1";
        cmd.Parameters.AddWithValue("@ou", oldUsername);
        cmd.Parameters.AddWithValue("@nu", newUsername);
        cmd.Parameters.AddWithValue("@fn", newFullName);
        cmd.ExecuteNonQuery();
        return true;
    }

    // ── Milestone configs ─────────────────────────────────────────────────────

    public List<MilestoneConfig> GetMilestoneConfigs()
    {
        var list = new List<MilestoneConfig>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // COALESCE turns a NULL AllowedUserGroupIds into an empty string. Rows come in ascending
        // threshold order.
        cmd.CommandText = "SELECT Id,Name,Description,Metric,ThresholdValue,RewardOfferPackageId,IsActive,IsRepeatable,COALESCE(AllowedUserGroupIds,'') FROM MilestoneConfigs ORDER BY ThresholdValue ASC";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadMilestoneConfig(r));
        return list;
    }

    public int AddMilestoneConfig(MilestoneConfig ms)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MilestoneConfigs (Name,Description,Metric,ThresholdValue,RewardOfferPackageId,IsActive,IsRepeatable,AllowedUserGroupIds)
                VALUES(@n,@d,@m,@t,@r,@a,@ir,@ugids); SELECT last_insert_rowid();";
        // BindMilestoneParams fills the shared @n through @ugids values; UpdateMilestoneConfig
        // adds @id itself afterwards.
        BindMilestoneParams(cmd, ms);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
    public void UpdateMilestoneConfig(MilestoneConfig ms)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE MilestoneConfigs SET Name=@n,Description=@d,Metric=@m,ThresholdValue=@t,RewardOfferPackageId=@r,IsActive=@a,IsRepeatable=@ir,AllowedUserGroupIds=@ugids WHERE Id=@id";
        BindMilestoneParams(cmd, ms);
        cmd.Parameters.AddWithValue("@id", ms.Id);
        cmd.ExecuteNonQuery();
    }
    public void DeleteMilestoneConfig(int id)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Removes the config row only; award rows in MemberMilestoneAwards that refer to this id
        // are not touched here.
        cmd.CommandText = "DELETE FROM MilestoneConfigs WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the active configs whose threshold the given lifetime totals reach. Award counts and
    /// baselines are not consulted here.
    /// </summary>
    public List<MilestoneConfig> GetTriggeredMilestones(decimal memberTotalSpent, long memberTotalMinutes)
    {
        var list = new List<MilestoneConfig>();
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // AllowedUserGroupIds is selected as the ninth column, as in GetMilestoneConfigs, because
        // ReadMilestoneConfig reads it.
        cmd.CommandText = "SELECT Id,Name,Description,Metric,ThresholdValue,RewardOfferPackageId,IsActive,IsRepeatable,AllowedUserGroupIds FROM MilestoneConfigs WHERE IsActive=1 ORDER BY ThresholdValue ASC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var m = ReadMilestoneConfig(r);
            // For any metric other than TotalSpending, minutes are converted to whole hours by
            // integer division before the comparison. Example: 179 minutes counts as 2 hours, so a
            // threshold of 3 is not reached.
            if (m.Metric == MilestoneMetric.TotalSpending ? memberTotalSpent >= m.ThresholdValue : memberTotalMinutes / 60 >= m.ThresholdValue)
                list.Add(m);
        }
        return list;
    }

    public bool HasMilestoneBeenAwarded(int memberId, int milestoneConfigId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Rows seeded by PreAwardMilestoneToExistingMembers have AwardCount 0, so they do not
        // count as awarded.
        cmd.CommandText = "SELECT COUNT(*) FROM MemberMilestoneAwards WHERE MemberId=@m AND MilestoneConfigId=@c AND AwardCount>0";
        cmd.Parameters.AddWithValue("@m", memberId); cmd.Parameters.AddWithValue("@c", milestoneConfigId);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    // Returns the spend/minutes baseline recorded with a member's award row;
    // zero for missing rows or NULL values.
    public (decimal spent, long minutes) GetMilestoneBaseline(int memberId, int milestoneConfigId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // RecordMilestoneAwarded and SetMilestoneAwardCount do not write the baseline columns, so
        // a row created by them has no baseline of its own.
        cmd.CommandText = "SELECT BaselineSpent, BaselineMinutes FROM MemberMilestoneAwards WHERE MemberId=@m AND MilestoneConfigId=@c";
        cmd.Parameters.AddWithValue("@m", memberId); cmd.Parameters.AddWithValue("@c", milestoneConfigId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (0m, 0L);
        var spent   = r.IsDBNull(0) ? 0m : Convert.ToDecimal(r.GetValue(0));
        var minutes = r.IsDBNull(1) ? 0L : Convert.ToInt64(r.GetValue(1));
        return (spent, minutes);
    }

    public int GetMilestoneAwardCount(int memberId, int milestoneConfigId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // COALESCE handles a NULL count. The null check in the return covers a missing row, which
        // makes ExecuteScalar return null.
        cmd.CommandText = "SELECT COALESCE(AwardCount,0) FROM MemberMilestoneAwards WHERE MemberId=@m AND MilestoneConfigId=@c";
        cmd.Parameters.AddWithValue("@m", memberId); cmd.Parameters.AddWithValue("@c", milestoneConfigId);
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    }
    public void SetMilestoneAwardCount(int memberId, int milestoneConfigId, int count)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // The upsert needs a unique constraint on (MemberId, MilestoneConfigId). It sets the count
        // to the given value rather than adding to it, and it leaves BaselineSpent and
        // BaselineMinutes unchanged.
        cmd.CommandText = @"INSERT INTO MemberMilestoneAwards (MemberId,MilestoneConfigId,AwardedAt,AwardCount)
                VALUES(@m,@c,@now,@cnt)
                ON CONFLICT(MemberId,MilestoneConfigId) DO UPDATE SET AwardCount=@cnt, AwardedAt=@now";
        cmd.Parameters.AddWithValue("@m",   memberId);
        cmd.Parameters.AddWithValue("@c",   milestoneConfigId);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("@cnt", count);
        cmd.ExecuteNonQuery();
    }
    public void RecordMilestoneAwarded(int memberId, int milestoneConfigId)
    {
        using var conn = Open(); using var cmd = conn.CreateCommand();
        // Sets AwardCount to 1 whether the row is new or existing, so a row at 3 becomes 1.
        // Baselines are left unchanged.
        cmd.CommandText = @"INSERT INTO MemberMilestoneAwards (MemberId,MilestoneConfigId,AwardedAt,AwardCount)
                VALUES(@m,@c,@now,1)
                ON CONFLICT(MemberId,MilestoneConfigId) DO UPDATE SET AwardCount=1, AwardedAt=@now";
        cmd.Parameters.AddWithValue("@m", memberId);
        cmd.Parameters.AddWithValue("@c", milestoneConfigId);
        cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    // Adds an award row with count 0 for every current member in the allowed groups
    // (all members when no groups are set), recording each member's current
    // spend/minutes as a baseline. Existing award rows are preserved (INSERT OR IGNORE).
    public void PreAwardMilestoneToExistingMembers(MilestoneConfig ms)
    {
        // An empty allowed list means no group filter, so every member from GetMembers is seeded.
        var allowed = ParseIds(ms.AllowedUserGroupIds);
        var members = GetMembers();
        var now     = DateTime.Now.ToString("o");
        // One connection serves every insert, without a transaction, so a failure partway leaves
        // the rows already inserted in place.
        using var conn = Open();
        foreach (var m in members)
        {
            if (allowed.Count > 0 && !allowed.Contains(m.UserGroupId)) continue; // filter by allowed groups
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE keeps any existing row, whether awarded or already seeded, with its
            // count and baseline. New rows start at count 0 with the member's current totals as
            // the baseline.
            cmd.CommandText = @"INSERT OR IGNORE INTO MemberMilestoneAwards
                    (MemberId,MilestoneConfigId,AwardedAt,AwardCount,BaselineSpent,BaselineMinutes)
                    VALUES(@m,@c,@now,0,@bs,@bm)";
            cmd.Parameters.AddWithValue("@m",   m.Id);
            cmd.Parameters.AddWithValue("@c",   ms.Id);
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@bs",  m.TotalSpent);
            cmd.Parameters.AddWithValue("@bm",  m.TotalMinutesUsed);
            cmd.ExecuteNonQuery();
        }
    }
}
