/*
 * Deletes old housekeeping data and reads financial, balance and member-offer logs. CleanupOldData
 * builds one cutoff from the day count and runs each DELETE whose flag is set, adding up the rows
 * removed. GetFinancialLogs and GetBalanceTransactionsInRange filter ActivityLogs by a date range
 * compared as ISO 8601 round-trip strings, and map the columns by position into ActivityLog.
 * Member offer log entries are inserted one at a time and listed per member, newest first.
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
    public int CleanupOldData(
        int days, bool cleanLogs, bool cleanTraffic,
        bool cleanEndedSessions = false, bool cleanRemoteLogs = false,
        bool cleanMemberOffers  = false, bool cleanStockReports = false)
    {
        // The cutoff uses the round-trip "o" format, and SQLite compares it as text, so it orders
        // correctly against values stored in that same format. With days = 30, rows dated before
        // now minus 30 days qualify.
        var cutoff = DateTime.Now.AddDays(-days).ToString("o");
        int total  = 0;
        using var conn = Open();

        if (cleanLogs)
        {
            // Never delete financial/unpaid records — they are permanent debt records
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM ActivityLogs WHERE DateTime < @cutoff AND IsFinancial = 0";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);
            // The return value counts rows across every table touched, not per table.
            total += cmd.ExecuteNonQuery();
        }
        if (cleanTraffic)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM TrafficSnapshots WHERE SnapshotTime < @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);
            total += cmd.ExecuteNonQuery();
        }
        if (cleanEndedSessions)
        {
            // Only remove if IsPaid=1 OR IsVoid=1 — never lose financial records
            using (var cmd = conn.CreateCommand())
            {
                // Session products go first, because the subquery selects sessions by the same
                // criteria and would find none once the sessions below were deleted.
                cmd.CommandText = @"DELETE FROM SessionProducts WHERE SessionId IN
                    (SELECT Id FROM Sessions WHERE Status<>0 AND EndTime IS NOT NULL AND EndTime < @cutoff
                     AND (IsPaid=1 OR IsVoid=1))";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                total += cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"DELETE FROM Sessions WHERE Status<>0 AND EndTime IS NOT NULL AND EndTime < @cutoff
                    AND (IsPaid=1 OR IsVoid=1)";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                total += cmd.ExecuteNonQuery();
            }
        }
        if (cleanRemoteLogs)
        {
            using var cmd = conn.CreateCommand();
            // When cleanLogs also ran, these rows are already gone, so nothing is counted twice.
            cmd.CommandText = @"DELETE FROM ActivityLogs WHERE DateTime < @cutoff AND IsFinancial = 0
                    AND (Action LIKE '%screen%' OR Action LIKE '%remote%')";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);
            total += cmd.ExecuteNonQuery();
        }
        if (cleanMemberOffers)
        {
            using var cmd = conn.CreateCommand();
            // The row's date is the first non-null of consumed, voided, end and assigned times;
            // offers in other statuses are kept.
            cmd.CommandText = @"DELETE FROM MemberOffers WHERE Status IN (1,2,3)
                    AND COALESCE(ConsumedAt, VoidedAt, EndDate, AssignedAt) < @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);
            total += cmd.ExecuteNonQuery();
        }
        if (cleanStockReports)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM StockReports WHERE Timestamp < @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", cutoff);
            total += cmd.ExecuteNonQuery();
        }
        return total;
    }

    // ══════════════════════════════════════════════════════════
    //  FINANCIAL REPORTS
    // ══════════════════════════════════════════════════════════
    public List<ActivityLog> GetFinancialLogs(DateTime from, DateTime to, bool unpaidOnly = false)
    {
        var list = new List<ActivityLog>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // The clause is one of two fixed literals, so the query text varies only between them.
        var unpaidClause = unpaidOnly ? "AND IsPaid=0" : "";
        // Columns are read by position below, so LogCols must list them in this order. The LIMIT
        // keeps the 1000 newest rows in range.
        cmd.CommandText = $@"SELECT {LogCols} FROM ActivityLogs
                WHERE IsFinancial=1 AND IsVoid=0 {unpaidClause}
                AND DateTime>=@from AND DateTime<=@to
                ORDER BY DateTime DESC LIMIT 1000";
        // Both bounds are inclusive and compared as text.
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to",   to.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new ActivityLog
        {
            Id              = SafeInt(r, 0),
            DateTime        = ParseDt(r, 1),
            MemberId        = r.IsDBNull(4) ? null : SafeInt(r, 4),
            MemberUsername  = r.IsDBNull(5) ? "" : SafeStr(r, 5),
            ComputerNumber  = SafeInt(r, 6),
            Action          = SafeStr(r, 9),
            Cost            = r.IsDBNull(13) ? 0m : SafeDecimal(r, 13),
            UserBalance     = r.IsDBNull(14) ? null : SafeDecimal(r, 14),
            PaymentMethod   = r.IsDBNull(17) ? null : (PaymentType)SafeInt(r, 17),
            IsPaid          = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
            PaidDateTime    = r.IsDBNull(19) ? null : ParseDt(r, 19),
        });
        return list;
    }

    public List<ActivityLog> GetBalanceTransactionsInRange(DateTime from, DateTime to)
    {
        var list = new List<ActivityLog>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        // Use the same full column set as other log queries so optional fields are populated.
        cmd.CommandText = @"SELECT Id,DateTime,EmployeeId,EmployeeName,MemberId,MemberUsername,
            ComputerNumber,IpAddress,LogType,Action,Details,Note,
            IsFinancial,Cost,UserBalance,ProductId,ProductCount,
            PaymentMethod,IsPaid,PaidDateTime,IsVoid FROM ActivityLogs
                WHERE Action IN ('balance_topup','balance_withdrawn','balance_used_session','balance_used_product','balance_used_credit','balance_transfer')
                AND DateTime>=@from AND DateTime<=@to
                ORDER BY DateTime ASC";
        // Rows come oldest first, unlike the financial log query.
        cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        cmd.Parameters.AddWithValue("@to",   to.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new ActivityLog
        {
            Id             = SafeInt(r, 0),
            DateTime       = ParseDt(r, 1),
            MemberId       = r.IsDBNull(4) ? null : SafeInt(r, 4),
            MemberUsername = r.IsDBNull(5) ? "" : SafeStr(r, 5),
            Action         = SafeStr(r, 9),
            Details        = r.IsDBNull(10) ? "" : SafeStr(r, 10),
            Note           = r.IsDBNull(11) ? null : SafeStr(r, 11),
            Cost           = r.IsDBNull(13) ? 0m : SafeDecimal(r, 13),
            UserBalance    = r.IsDBNull(14) ? null : SafeDecimal(r, 14),
            PaymentMethod  = r.IsDBNull(17) ? null : (PaymentType)SafeInt(r, 17),
            IsPaid         = !r.IsDBNull(18) && SafeInt(r, 18) == 1,
            IsVoid         = !r.IsDBNull(20) && SafeInt(r, 20) == 1,
        });
        return list;
    }

    /// <summary>
    /// A NULL value or a number outside LogType maps to LogType.Session instead of failing.
    /// </summary>
    private static LogType SafeLogType(SqliteDataReader r, int col)
        => r.IsDBNull(col) ? LogType.Session
         : Enum.IsDefined(typeof(LogType), r.GetInt32(col))
            ? (LogType)r.GetInt32(col) : LogType.Session;

    // ══════════════════════════════════════════════════════════
    //  MEMBER OFFER LOGS
    // ══════════════════════════════════════════════════════════
    public void AddMemberOfferLog(int memberOfferId, int memberId, string action, decimal amount, string note = "")
    {
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MemberOfferLogs (MemberOfferId, MemberId, Action, Amount, Note, CreatedAt)
                VALUES (@moid, @mid, @action, @amount, @note, @now)";
        cmd.Parameters.AddWithValue("@moid",   memberOfferId);
        cmd.Parameters.AddWithValue("@mid",    memberId);
        cmd.Parameters.AddWithValue("@action", action);
        cmd.Parameters.AddWithValue("@amount", amount);
        cmd.Parameters.AddWithValue("@note",   note);
        // CreatedAt is stored as local time in "o" format, and the listing below sorts on that
        // text.
        cmd.Parameters.AddWithValue("@now",    DateTime.Now.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public List<MemberOfferLog> GetMemberOfferLogs(int memberId)
    {
        var list = new List<MemberOfferLog>();
        using var conn = Open();
        using var cmd  = conn.CreateCommand();
        cmd.CommandText = @"SELECT Id, MemberOfferId, MemberId, Action, Amount, Note, CreatedAt
                FROM MemberOfferLogs WHERE MemberId = @mid ORDER BY CreatedAt DESC";
        cmd.Parameters.AddWithValue("@mid", memberId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MemberOfferLog
            {
                Id            = r.GetInt32(0),
                MemberOfferId = r.GetInt32(1),
                MemberId      = r.GetInt32(2),
                Action        = r.GetString(3),
                Amount        = r.GetDecimal(4),
                Note          = r.IsDBNull(5) ? "" : r.GetString(5),
                CreatedAt     = ParseDt(r, 6),
            });
        return list;
    }
}
