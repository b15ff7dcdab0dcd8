/*
 * Checks member logins and loads member records from the Members table, including a member list
 * enriched with debt, time and session details. CheckMemberLoginStatus and ValidateMember apply
 * the gates in the same order: missing or inactive, locked, first-login or reset bypass, then the
 * password through VerifyPassword. ValidateMember also rewrites a matching legacy hash. GetMembers
 * and GetMemberWithOutstanding read member rows joined to their group name, then fill derived
 * fields from batch loaders that share one open connection. BatchLoadLastSessions takes each
 * member's highest ended session Id and reads those sessions in a second query.
 */
using Microsoft.Data.Sqlite;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Rennetor.Server.Data;

public partial class DatabaseService
{
    // ══════════════════════════════════════════════════════════
    //  MEMBERS
    // ══════════════════════════════════════════════════════════
    public string CheckMemberLoginStatus(string username, string password)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The username match ignores case, so "Alice" and "alice" find the same row; the checks
        // below map the row to a status code, and their order decides which code wins when several
        // apply.
        cmd.CommandText = "SELECT IsActive,IsLocked,PasswordHash,IsFirstLogin,NeedsPasswordReset,LegacyPasswordFormat FROM Members WHERE Username=@u COLLATE NOCASE";
        cmd.Parameters.AddWithValue("@u", username);
        using var r = cmd.ExecuteReader();
        if (!r.Read())                                       return "notfound";
        if (SafeInt(r,0,0) == 0)                             return "inactive";
        if (SafeInt(r,1,0) == 1)                             return "locked";
        // A locked account still reports "locked" here, because that check runs before this
        // bypass.
        if (SafeInt(r,3,0) == 1 || SafeInt(r,4,0) == 1)    return "ok"; // first login / needs reset - skip password check
        // A NULL legacy flag counts as not legacy, so only the current hash is tried.
        bool isLegacy = !r.IsDBNull(5) && SafeInt(r,5,0) == 1;
        // Only the match flag is used; this status check never rewrites a legacy hash, unlike
        // ValidateMember.
        var (match,_) = VerifyPassword(SafeStr(r,2), isLegacy, password);
        return match ? "ok" : "wrongpassword";
    }

    public Member ValidateMember(string username, string password)
    {
        using var conn = Open();
        Member member;
        bool isLegacy;
        using (var cmd = conn.CreateCommand())
        {
            // Inactive rows are filtered in SQL, so an inactive member yields null here rather
            // than a distinct status.
            cmd.CommandText = "SELECT * FROM Members WHERE Username=@u COLLATE NOCASE AND IsActive=1";
            cmd.Parameters.AddWithValue("@u", username);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // TryCol guards against a table without the LegacyPasswordFormat column, where the
            // flag is treated as false.
            isLegacy = TryCol(r, "LegacyPasswordFormat", out var lfi) && !r.IsDBNull(lfi) && r.GetInt32(lfi) == 1;
            member = ReadMember(r);
        }
        if (member.IsLocked) return null;
        // Members on first login or pending reset are returned without any password comparison.
        if (member.IsFirstLogin || member.NeedsPasswordReset) return member;
        var (match, needsUpgrade) = VerifyPassword(member.PasswordHash, isLegacy, password);
        if (!match) return null;
        // A match through the legacy hash stores the current hash and clears the flag, so later
        // logins match on the first comparison in VerifyPassword.
        if (needsUpgrade)
        {
            string newHash = HashPassword(password);
            // This reuses the connection after the reader's block has closed, which is why the
            // select sits in its own using block.
            using var upd = conn.CreateCommand();
            upd.CommandText = "UPDATE Members SET PasswordHash=@h, LegacyPasswordFormat=0 WHERE Id=@id";
            upd.Parameters.AddWithValue("@h", newHash);
            upd.Parameters.AddWithValue("@id", member.Id);
            upd.ExecuteNonQuery();
            member.PasswordHash = newHash;
        }
        return member;
    }

    /// <summary>
    /// The current hash is tried first; the legacy hash is tried only when the row is flagged. For
    /// example, a flagged row whose stored value equals the legacy hash of the input returns (true,
    /// true), which triggers the upgrade in ValidateMember.
    /// </summary>
    private static (bool match, bool needsUpgrade) VerifyPassword(string storedHash, bool isLegacy, string plainPassword)
    {
        if (storedHash == HashPassword(plainPassword)) return (true, false);
        if (isLegacy   && storedHash == LegacyHashPassword(plainPassword)) return (true, true);
        return (false, false);
    }

    /// <summary>
    /// Unlike the username lookup, this does not exclude deleted members.
    /// </summary>
    public Member GetMemberById(int id)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Members WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadMember(r) : null;
    }

    public Member GetMemberByUsername(string username)
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM Members WHERE Username=@u COLLATE NOCASE AND (IsDeleted=0 OR IsDeleted IS NULL)";
        cmd.Parameters.AddWithValue("@u", username);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadMember(r) : null;
    }

    public List<Member> GetMembers()
    {
        using var conn = Open();
        var list = new List<Member>();
        using (var cmd = conn.CreateCommand())
        {
            // GroupName is the last selected column, which the FieldCount-1 read below relies on.
            cmd.CommandText = @"SELECT m.*,COALESCE(g.Name,'') as GroupName FROM Members m
                    LEFT JOIN UserGroups g ON g.Id=m.UserGroupId
                    WHERE m.IsDeleted=0 OR m.IsDeleted IS NULL
                    ORDER BY m.FullName";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var m = ReadMember(r);
                m.UserGroupName = r.IsDBNull(r.FieldCount-1) ? "" : r.GetString(r.FieldCount-1);
                list.Add(m);
            }
        }
        // Batch-load all outstanding totals, balances, last sessions and logouts
        var outstandings  = BatchLoadOutstandings(conn);
        var timeBalances  = BatchLoadTimeBalances(conn);
        var lastSessions  = BatchLoadLastSessions(conn);
        var logouts       = GetTrackedLogouts();
        var dismissed     = new HashSet<int>(GetDismissedDebtorIds());
        var loggedInIds     = BatchLoadLoggedInMemberIds(conn);
        var membersWithNotes = BatchLoadMembersWithNotes(conn);
        foreach (var m in list)
        {
            // Outstanding adds any negative balance to the batched total. For example, a batched
            // 15 and a balance of -5 give 20.
            m.Outstanding = (outstandings.TryGetValue(m.Id, out var o) ? o : 0m)
                          + (m.Balance < 0 ? Math.Abs(m.Balance) : 0m);
            m.TimeBalance = timeBalances.TryGetValue(m.Id, out var tb) ? tb : 0m;
            m.HasNotes    = membersWithNotes.Contains(m.Id);
            if (logouts.TryGetValue(m.Id, out var lo)) { m.LastLogoutDeviceName = lo.DeviceName; m.LastLogoutTime = lo.LogoutTime; }
            // A pending logout is flagged only for members who are not dismissed and not logged
            // in, and who owe money or have a tracked logout.
            m.HasPendingLogout = !dismissed.Contains(m.Id) && !loggedInIds.Contains(m.Id)
                              && (m.Outstanding > 0 || logouts.ContainsKey(m.Id));
            if (lastSessions.TryGetValue(m.Id, out var ls))
            {
                m.LastSessionId               = ls.id;
                m.LastSessionType             = ls.type;
                m.LastSessionRemainingSeconds  = ls.remainingSecs;
                m.LastSessionTimeCreditResolved = ls.timeCreditResolved;
                m.LastSessionComputerNumber    = ls.computerNumber;
            }
        }
        return list;
    }

    public List<int> GetActiveMemberIds()
    {
        var ids = new List<int>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM Members WHERE IsDeleted=0 OR IsDeleted IS NULL";
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt32(0));
        return ids;
    }

    public Member GetMemberWithOutstanding(int memberId)
    {
        using var conn = Open();
        Member m = null;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"SELECT m.*,COALESCE(g.Name,'') as GroupName FROM Members m
                    LEFT JOIN UserGroups g ON g.Id=m.UserGroupId
                    WHERE m.Id=@id AND (m.IsDeleted=0 OR m.IsDeleted IS NULL)";
            cmd.Parameters.AddWithValue("@id", memberId);
            using var r = cmd.ExecuteReader();
            if (r.Read()) { m=ReadMember(r); m.UserGroupName=r.IsDBNull(r.FieldCount-1)?"":r.GetString(r.FieldCount-1); }
        }
        if (m == null) return null;
        // The batch loaders load every member's totals, and only this member's entries are used.
        var outstandings = BatchLoadOutstandings(conn);
        var timeBalances = BatchLoadTimeBalances(conn);
        var lastSessions = BatchLoadLastSessions(conn);
        m.Outstanding = (outstandings.TryGetValue(m.Id, out var o) ? o : 0m)
                      + (m.Balance < 0 ? Math.Abs(m.Balance) : 0m);
        m.TimeBalance = timeBalances.TryGetValue(m.Id, out var tb) ? tb : 0m;
        // A single-member query for notes stands in for the batched set used by GetMembers.
        m.HasNotes    = MemberHasNotes(conn, m.Id);
        var logouts   = GetTrackedLogouts();
        var dismissed = GetDismissedDebtorIds();
        var loggedIn  = BatchLoadLoggedInMemberIds(conn);
        if (logouts.TryGetValue(m.Id, out var lo)) { m.LastLogoutDeviceName = lo.DeviceName; m.LastLogoutTime = lo.LogoutTime; }
        m.HasPendingLogout = !dismissed.Contains(m.Id) && !loggedIn.Contains(m.Id)
                           && (m.Outstanding > 0 || logouts.ContainsKey(m.Id));
        if (lastSessions.TryGetValue(m.Id, out var ls))
        {
            m.LastSessionId               = ls.id;
            m.LastSessionType             = ls.type;
            m.LastSessionRemainingSeconds  = ls.remainingSecs;
            m.LastSessionTimeCreditResolved = ls.timeCreditResolved;
            m.LastSessionComputerNumber    = ls.computerNumber;
        }
        return m;
    }

    private Dictionary<int,(int id, SessionType type, int remainingSecs, bool timeCreditResolved, int computerNumber)>
        BatchLoadLastSessions(SqliteConnection conn)
    {
        var result    = new Dictionary<int,(int,SessionType,int,bool,int)>();
        var latestIds = new Dictionary<int, int>();
        using (var cmd = conn.CreateCommand())
        {
            // Only sessions with an EndTime count, and the highest Id per member is taken as the
            // latest one.
            cmd.CommandText = "SELECT MemberId, MAX(Id) FROM Sessions WHERE MemberId IS NOT NULL AND EndTime IS NOT NULL GROUP BY MemberId";
            using var r = cmd.ExecuteReader();
            while (r.Read()) if (!r.IsDBNull(0)) latestIds[r.GetInt32(0)] = r.GetInt32(1);
        }
        if (latestIds.Count == 0) return result;
        // The Ids are integers read by the query above, joined into the IN list; with no Ids the
        // method has already returned an empty map.
        var idList = string.Join(",", latestIds.Values.Distinct());
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"SELECT Id, MemberId, Type, AllocatedMinutes, UsedMinutes, COALESCE(TimeCreditResolved,0), ComputerNumber FROM Sessions WHERE Id IN ({idList})";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Rows without a member cannot be keyed, so they are skipped.
                if (r.IsDBNull(1)) continue;
                int sessionId     = r.GetInt32(0);
                int memberId      = r.GetInt32(1);
                var type          = (SessionType)r.GetInt32(2);
                int allocMin      = r.IsDBNull(3) ? 0 : r.GetInt32(3);
                int usedMin       = r.IsDBNull(4) ? 0 : r.GetInt32(4);
                bool timeCredRes  = r.GetInt32(5) == 1;
                int compNum       = r.GetInt32(6);
                // Only prepaid sessions keep a remainder, clamped at zero. For example, 60 minutes
                // allocated and 45 used give 900 seconds; 45 allocated and 60 used give 0.
                int remainingSecs = type == SessionType.Prepaid ? Math.Max(0, (allocMin - usedMin) * 60) : 0;
                result[memberId]  = (sessionId, type, remainingSecs, timeCredRes, compNum);
            }
        }
        return result;
    }
}
