using Rennetor.Admin.Windows;
using Rennetor.Shared.Models;

namespace Rennetor.Tests.Admin;

/// <summary>
/// The Admin's CSV exports (Menu → Export users / Export activity logs) through CsvExport, with
/// rows built the way MainWindow builds them.
/// </summary>
public class AdminExportTests
{
    [Fact]
    public void MemberExportQuotesOnlyCellsThatNeedItAndWritesInvariantValues()
    {
        var members = new List<Member>
        {
            new() { Username = "ali", FullName = "Smith, Ali", Balance = 1234.5m, IsLocked = true },
            new() { Username = "say \"hi\"", FullName = "two\nlines", Balance = -3m,
                    LastLogin = new DateTime(2026, 3, 21, 14, 5, 0) },
        };
        var headers = new[] { "Username", "Full Name", "Balance", "Last Login", "Is Locked" };
        var rows = members.Select(m => new object?[] { m.Username, m.FullName, m.Balance, m.LastLogin, m.IsLocked });

        var csv = CsvExport.Build(headers, rows, ',');

        Assert.Equal(
            "Username,Full Name,Balance,Last Login,Is Locked\r\n" +
            "ali,\"Smith, Ali\",1234.5,,true\r\n" +
            "\"say \"\"hi\"\"\",\"two\nlines\",-3,2026-03-21 14:05:00,false\r\n",
            csv);
    }

    [Fact]
    public void LogExportWithTabSeparatorWritesEnumsByNameAndQuotesTabs()
    {
        var log = new ActivityLog
        {
            DateTime = new DateTime(2026, 1, 2, 3, 4, 5), LogType = LogType.Financial, Action = "topup",
            Details = "via\tcash", Cost = 10.25m, PaymentMethod = null, IsPaid = true
        };
        var headers = new[] { "DateTime", "LogType", "Action", "Details", "Cost", "PaymentMethod", "IsPaid" };
        var rows = new[] { new object?[] { log.DateTime, log.LogType, log.Action, log.Details, log.Cost, log.PaymentMethod, log.IsPaid } };

        var csv = CsvExport.Build(headers, rows, '\t');

        Assert.Equal(
            "DateTime\tLogType\tAction\tDetails\tCost\tPaymentMethod\tIsPaid\r\n" +
            "2026-01-02 03:04:05\tFinancial\ttopup\t\"via\tcash\"\t10.25\t\ttrue\r\n",
            csv);
    }
}
