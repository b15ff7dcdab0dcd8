/*
 * Reads non-voided rows from the ActivityLogs table through Microsoft.Data.Sqlite and maps each
 * one into an ActivityLog, with five query shapes: the last N hours, whole days in a date range,
 * rows newer than a known Id for polling, the newest N overall, and one member's history with
 * paging. Each method opens its own connection with Open, builds one command, reads columns by
 * ordinal 0 to 20 and disposes everything when it returns, so the methods share no state. The
 * ordinals assume the select list, whether LogCols or the inline list, has exactly that column
 * order. Time filters pass the bound as a round-trip "o" string, so they depend on stored DateTime
 * values sharing that text format.
 */
using Rennetor.Shared.Models;
using Microsoft.Data.Sqlite;
using Serilog;
using System;
using System.Collections.Generic;

namespace Rennetor.Server.Data
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns logs from the last N hours.
        /// </summary>
        public List<ActivityLog> GetLogsLastHours(int hours = 24, int limit = 2000)
        {
            var result = new List<ActivityLog>();
            // The lower bound is local now minus the window: with hours=24 at 14:00, rows from
            // 14:00 yesterday onward qualify. A zero window keeps only rows stamped at or after
            // the current instant.
            string since = DateTime.Now.AddHours(-hours).ToString("o");
            using var con = Open();
            using var cmd = con.CreateCommand();
            // limit is an int interpolated straight into the SQL text. In SQLite a negative LIMIT
            // means no upper bound. DESC puts the newest rows first, so the cap drops the oldest
            // ones in the window.
            cmd.CommandText = $"SELECT {LogCols} FROM ActivityLogs WHERE IsVoid=0 AND DateTime>=@since ORDER BY DateTime DESC LIMIT {limit}";
            cmd.Parameters.AddWithValue("@since", since);
            using var r = cmd.ExecuteReader();
            // Each nullable column becomes a neutral value: null for optional ids, amounts and
            // dates, "" for text, 0 for Cost and false for the flags. Note alone stays null rather
            // than "". Action and ComputerNumber are read without a null check.
            while (r.Read())
                result.Add(new ActivityLog
                {
                    Id = SafeInt(r, 0),
                    DateTime = ParseDt(r, 1),
                    EmployeeId = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    EmployeeName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                    MemberId = r.IsDBNull(4) ? (int?)null : SafeInt(r, 4),
                    MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
                    ComputerNumber = SafeInt(r, 6),
                    IpAddress = r.IsDBNull(7) ? "" : SafeStr(r, 7),
                    LogType = SafeLogType(r, 8),
                    Action = SafeStr(r, 9),
                    Details = r.IsDBNull(10) ? "" : SafeStr(r, 10),
                    Note = r.IsDBNull(11) ? null : SafeStr(r, 11),
                    IsFinancial = !r.IsDBNull(12) && SafeInt(r, 12) == 1,
                    Cost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                    UserBalance = r.IsDBNull(14) ? (decimal?)null : SafeDecimal(r, 14),
                    ProductId = r.IsDBNull(15) ? (int?)null : SafeInt(r, 15),
                    ProductCount = r.IsDBNull(16) ? (int?)null : SafeInt(r, 16),
                    PaymentMethod = r.IsDBNull(17) ? (PaymentType?)null : (PaymentType)SafeInt(r, 17),
                    IsPaid = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
                    PaidDateTime = r.IsDBNull(19) ? (DateTime?)null : ParseDt(r, 19),
                    IsVoid = !r.IsDBNull(20) && SafeInt(r, 20) == 1
                });
            return result;
        }

        /// <summary>
        /// Returns logs strictly within a date range (inclusive both ends at day level).
        /// </summary>
        public List<ActivityLog> GetLogsInRange(DateTime from, DateTime to)
        {
            var result = new List<ActivityLog>();
            // Only the calendar day of each argument counts, and the time of day is discarded.
            string fromIso = from.Date.ToString("o");
            // The upper bound is the last tick of the to day: to = 5 March 15:30 gives 5 March
            // 23:59:59.9999999. Passing the same day twice therefore returns that entire day.
            string toIso = to.Date.AddDays(1).AddTicks(-1).ToString("o");
            using var con = Open();
            using var cmd = con.CreateCommand();
            // Unlike the other queries this one has no LIMIT and sorts oldest first, so the whole
            // range is returned in chronological order. The inline column list must keep the order
            // the reader's ordinals expect.
            cmd.CommandText = @"SELECT Id,DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,
            ComputerNumber,IpAddress,LogType,Action,Details,Note,
            IsFinancial,Cost,UserBalance,ProductId,ProductCount,
            PaymentMethod,IsPaid,PaidDateTime,IsVoid FROM ActivityLogs WHERE IsVoid=0 AND DateTime>=@from AND DateTime<=@to ORDER BY DateTime ASC";
            cmd.Parameters.AddWithValue("@from", fromIso);
            cmd.Parameters.AddWithValue("@to", toIso);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new ActivityLog
                {
                    Id = SafeInt(r, 0),
                    DateTime = ParseDt(r, 1),
                    EmployeeId = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    EmployeeName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                    MemberId = r.IsDBNull(4) ? (int?)null : SafeInt(r, 4),
                    MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
                    ComputerNumber = SafeInt(r, 6),
                    IpAddress = r.IsDBNull(7) ? "" : SafeStr(r, 7),
                    LogType = SafeLogType(r, 8),
                    Action = SafeStr(r, 9),
                    Details = r.IsDBNull(10) ? "" : SafeStr(r, 10),
                    Note = r.IsDBNull(11) ? null : SafeStr(r, 11),
                    IsFinancial = !r.IsDBNull(12) && SafeInt(r, 12) == 1,
                    Cost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                    UserBalance = r.IsDBNull(14) ? (decimal?)null : SafeDecimal(r, 14),
                    ProductId = r.IsDBNull(15) ? (int?)null : SafeInt(r, 15),
                    ProductCount = r.IsDBNull(16) ? (int?)null : SafeInt(r, 16),
                    PaymentMethod = r.IsDBNull(17) ? (PaymentType?)null : (PaymentType)SafeInt(r, 17),
                    IsPaid = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
                    PaidDateTime = r.IsDBNull(19) ? (DateTime?)null : ParseDt(r, 19),
                    IsVoid = !r.IsDBNull(20) && SafeInt(r, 20) == 1
                });
            return result;
        }

        /// <summary>Returns logs with Id &gt; sinceId, limited to 2000 for live polling.</summary>
        public List<ActivityLog> GetLogsSinceId(int sinceId, int hours = 24)
        {
            var result = new List<ActivityLog>();
            // The time window applies together with the Id filter, so a poll never returns rows
            // older than hours, even when sinceId is 0.
            string since = DateTime.Now.AddHours(-hours).ToString("o");
            using var con = Open();
            // If sinceId is stale (Id higher than the current max),
            // fall back to time-based query.
            using (var check = con.CreateCommand())
            {
                // COALESCE turns the NULL from an empty table into 0, so the scalar is never null
                // and the cast to long, SQLite's integer type, does not fail.
                check.CommandText = "SELECT COALESCE(MAX(Id), 0) FROM ActivityLogs";
                long curMax = (long)check.ExecuteScalar()!;
                // A client Id above the table's maximum, for example 5400 when the max is 120, is
                // reset to 0. The query then returns everything in the time window instead of
                // nothing. On an empty table any positive sinceId becomes 0.
                if (sinceId > curMax) sinceId = 0;
            }
            using var cmd = con.CreateCommand();
            cmd.CommandText = @"SELECT Id,DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,
            ComputerNumber,IpAddress,LogType,Action,Details,Note,
            IsFinancial,Cost,UserBalance,ProductId,ProductCount,
            PaymentMethod,IsPaid,PaidDateTime,IsVoid FROM ActivityLogs WHERE IsVoid=0 AND Id>@sid AND DateTime>=@since ORDER BY DateTime DESC LIMIT 2000";
            // Parameters are bound by name, so the order in which they are added does not matter.
            cmd.Parameters.AddWithValue("@sid", sinceId);
            cmd.Parameters.AddWithValue("@since", since);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new ActivityLog
                {
                    Id = SafeInt(r, 0),
                    DateTime = ParseDt(r, 1),
                    EmployeeId = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    EmployeeName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                    MemberId = r.IsDBNull(4) ? (int?)null : SafeInt(r, 4),
                    MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
                    ComputerNumber = SafeInt(r, 6),
                    IpAddress = r.IsDBNull(7) ? "" : SafeStr(r, 7),
                    LogType = SafeLogType(r, 8),
                    Action = SafeStr(r, 9),
                    Details = r.IsDBNull(10) ? "" : SafeStr(r, 10),
                    Note = r.IsDBNull(11) ? null : SafeStr(r, 11),
                    IsFinancial = !r.IsDBNull(12) && SafeInt(r, 12) == 1,
                    Cost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                    UserBalance = r.IsDBNull(14) ? (decimal?)null : SafeDecimal(r, 14),
                    ProductId = r.IsDBNull(15) ? (int?)null : SafeInt(r, 15),
                    ProductCount = r.IsDBNull(16) ? (int?)null : SafeInt(r, 16),
                    PaymentMethod = r.IsDBNull(17) ? (PaymentType?)null : (PaymentType)SafeInt(r, 17),
                    IsPaid = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
                    PaidDateTime = r.IsDBNull(19) ? (DateTime?)null : ParseDt(r, 19),
                    IsVoid = !r.IsDBNull(20) && SafeInt(r, 20) == 1
                });
            return result;
        }

        /// <summary>
        /// Returns the newest limit non-voided rows with no time filter. limit is interpolated as
        /// in GetLogsLastHours.
        /// </summary>
        public List<ActivityLog> GetLogs(int limit = 500)
        {
            // The mapping below is the same as in the other methods and depends on LogCols having
            // the same column order.
            var result = new List<ActivityLog>();
            using var con = Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = $"SELECT {LogCols} FROM ActivityLogs WHERE IsVoid=0 ORDER BY DateTime DESC LIMIT {limit}";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new ActivityLog
                {
                    Id = SafeInt(r, 0),
                    DateTime = ParseDt(r, 1),
                    EmployeeId = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    EmployeeName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                    MemberId = r.IsDBNull(4) ? (int?)null : SafeInt(r, 4),
                    MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
                    ComputerNumber = SafeInt(r, 6),
                    IpAddress = r.IsDBNull(7) ? "" : SafeStr(r, 7),
                    LogType = SafeLogType(r, 8),
                    Action = SafeStr(r, 9),
                    Details = r.IsDBNull(10) ? "" : SafeStr(r, 10),
                    Note = r.IsDBNull(11) ? null : SafeStr(r, 11),
                    IsFinancial = !r.IsDBNull(12) && SafeInt(r, 12) == 1,
                    Cost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                    UserBalance = r.IsDBNull(14) ? (decimal?)null : SafeDecimal(r, 14),
                    ProductId = r.IsDBNull(15) ? (int?)null : SafeInt(r, 15),
                    ProductCount = r.IsDBNull(16) ? (int?)null : SafeInt(r, 16),
                    PaymentMethod = r.IsDBNull(17) ? (PaymentType?)null : (PaymentType)SafeInt(r, 17),
                    IsPaid = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
                    PaidDateTime = r.IsDBNull(19) ? (DateTime?)null : ParseDt(r, 19),
                    IsVoid = !r.IsDBNull(20) && SafeInt(r, 20) == 1
                });
            return result;
        }

        public List<ActivityLog> GetLogsForMember(
            int memberId, int days = 30, int limit = 0, int offset = 0)
        {
            var result = new List<ActivityLog>();
            // days of 0 or less removes the time filter and returns the member's full history.
            bool unlimited = days <= 0;
            // since stays "" when unlimited, but it is then neither placed in the SQL nor bound.
            string since = unlimited ? "" : DateTime.Now.AddDays(-days).ToString("o");
            // A limit of 0 or less falls back to 500 rows per page, so this method never runs
            // without a row cap.
            int lim = limit > 0 ? limit : 500;
            using var con = Open();
            using var cmd = con.CreateCommand();
            // The DateTime clause is spliced in only when a window applies, which keeps the SQL in
            // step with the conditional @from binding below. LIMIT and OFFSET are bound as
            // parameters, unlike the interpolated limits above.
            cmd.CommandText = $@"SELECT {LogCols} FROM ActivityLogs
                WHERE MemberId=@mid AND IsVoid=0 {(unlimited ? "" : "AND DateTime>=@from")}
                ORDER BY DateTime DESC LIMIT @lim OFFSET @off";
            // With days=0 and limit=0, only @mid, @lim=500 and @off are bound, and the query pages
            // through all of the member's rows, newest first.
            if (!unlimited) cmd.Parameters.AddWithValue("@from", since);
            cmd.Parameters.AddWithValue("@mid", memberId);
            cmd.Parameters.AddWithValue("@lim", lim);
            // offset counts rows, not pages: the second page of 500 needs offset=500.
            cmd.Parameters.AddWithValue("@off", offset);
            using var r = cmd.ExecuteReader();
            // This mapping does not set IsVoid, so it keeps the ActivityLog default. The WHERE
            // clause already excludes voided rows.
            while (r.Read())
                result.Add(new ActivityLog
                {
                    Id = SafeInt(r, 0),
                    DateTime = ParseDt(r, 1),
                    EmployeeId = r.IsDBNull(2) ? (int?)null : SafeInt(r, 2),
                    EmployeeName = r.IsDBNull(3) ? "" : SafeStr(r, 3),
                    MemberId = r.IsDBNull(4) ? (int?)null : SafeInt(r, 4),
                    MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
                    ComputerNumber = SafeInt(r, 6),
                    IpAddress = r.IsDBNull(7) ? "" : SafeStr(r, 7),
                    LogType = SafeLogType(r, 8),
                    Action = SafeStr(r, 9),
                    Details = r.IsDBNull(10) ? "" : SafeStr(r, 10),
                    Note = r.IsDBNull(11) ? null : SafeStr(r, 11),
                    IsFinancial = !r.IsDBNull(12) && SafeInt(r, 12) == 1,
                    Cost = r.IsDBNull(13) ? 0 : SafeDecimal(r, 13),
                    UserBalance = r.IsDBNull(14) ? (decimal?)null : SafeDecimal(r, 14),
                    ProductId = r.IsDBNull(15) ? (int?)null : SafeInt(r, 15),
                    ProductCount = r.IsDBNull(16) ? (int?)null : SafeInt(r, 16),
                    PaymentMethod = r.IsDBNull(17) ? (PaymentType?)null : (PaymentType)SafeInt(r, 17),
                    IsPaid = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
                    PaidDateTime = r.IsDBNull(19) ? (DateTime?)null : ParseDt(r, 19)
                });
            // An unknown memberId, or an offset past the end, gives an empty list rather than
            // null.
            return result;
        }
    }
}
