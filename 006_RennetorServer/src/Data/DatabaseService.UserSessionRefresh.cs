/*
 * Closes a member's open user session and opens a fresh one, carrying unsettled work forward.
 * RefreshUserSession refuses if the member has any Sessions row with Status 0, then takes the
 * newest open UserSessions row. In one transaction it closes that row, inserts a new one, and
 * repoints unpaid, unvoided Sessions, SessionProducts and MemberTimeCredits to the new id before
 * committing. A connection extension runs a single parameterless statement.
 */
using Microsoft.Data.Sqlite;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        // ── UserSession refresh ────────────────────────────────────────────────
        public (bool ok, string error) RefreshUserSession(int memberId)
        {
            using var conn = Open();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM Sessions WHERE MemberId=@mid AND Status=0";
                cmd.Parameters.AddWithValue("@mid", memberId);
                // Any Status 0 row blocks the refresh, and it is checked before the transaction,
                // so a refusal writes nothing.
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    return (false, "Cannot refresh while a session is active.");
            }

            int currentUsId;
            using (var cmd = conn.CreateCommand())
            {
                // Only the highest open Id is used, so if several are open, the older ones stay
                // open.
                cmd.CommandText = "SELECT Id FROM UserSessions WHERE MemberId=@mid AND Status=0 ORDER BY Id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@mid", memberId);
                var result = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches.
                if (result == null || result == DBNull.Value)
                    return (false, "No open session to refresh.");
                currentUsId = Convert.ToInt32(result);
            }

            // Every write below is bound to tx, so if one throws, disposal without Commit rolls
            // back and the old user session stays open.
            using var tx = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE UserSessions SET Status=1,ClosedAt=@now WHERE Id=@id";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@id", currentUsId);
                cmd.ExecuteNonQuery();
            }

            var openSessionIds = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                // COALESCE treats NULL flags as 0, so rows with no IsPaid or IsVoid value count as
                // unsettled and move.
                cmd.CommandText = "SELECT Id FROM Sessions WHERE UserSessionId=@usId AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@usId", currentUsId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) openSessionIds.Add(reader.GetInt32(0));
            }

            int newUsId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO UserSessions (MemberId,Status,CreatedAt) VALUES (@mid,0,@now); SELECT last_insert_rowid();";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@mid", memberId);
                cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
                newUsId = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Skipped when empty, because "IN ()" is not valid SQL. Ids 4 and 9 give "IN (4,9)".
            if (openSessionIds.Count > 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Sessions SET UserSessionId=@nid WHERE Id IN (" + string.Join(",", openSessionIds) + ")";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@nid", newUsId);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // Products move by old id directly with the same paid and void filter, so no id
                // list is needed.
                cmd.CommandText = "UPDATE SessionProducts SET UserSessionId=@nid WHERE UserSessionId=@oid AND COALESCE(IsPaid,0)=0 AND COALESCE(IsVoid,0)=0";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@nid", newUsId);
                cmd.Parameters.AddWithValue("@oid", currentUsId);
                cmd.ExecuteNonQuery();
            }

            using (var cmd = conn.CreateCommand())
            {
                // A credit moves if it is not voided and is either unpaid or not fully used.
                // Amount 60 with AmountUsed 45 moves even when paid. Credits with no user session
                // are taken over too.
                cmd.CommandText = "UPDATE MemberTimeCredits SET UserSessionId=@nid WHERE MemberId=@mid AND IsVoided=0 AND (COALESCE(IsPaid,0)=0 OR CAST(AmountUsed AS REAL) < CAST(Amount AS REAL)) AND (UserSessionId=@oid OR UserSessionId IS NULL)";
                cmd.Transaction = tx;
                cmd.Parameters.AddWithValue("@nid", newUsId);
                cmd.Parameters.AddWithValue("@mid", memberId);
                cmd.Parameters.AddWithValue("@oid", currentUsId);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
            return (true, "");
        }
    }

    internal static class SqliteConnectionExtensions
    {
        /// <summary>
        /// Assigns no transaction and no parameters, and runs the text as given.
        /// </summary>
        public static void ExecuteNonQuery(this SqliteConnection conn, string sql)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
    }
}
