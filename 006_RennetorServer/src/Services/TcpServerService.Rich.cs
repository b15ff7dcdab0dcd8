/*
 * Helpers for the TCP server: recording financial activity, pricing prepaid time, resolving names
 * and rates, forwarding replies and session-switch notices to connected clients, and answering
 * admin requests for financial reports. The report handlers follow one path: check a permission,
 * read the JSON payload with Newtonsoft, query `_db`, and send a `FinancialReportPayload` back to
 * the asking admin. Shared state includes `_db`, `_computers`, `_clients`, `_commandWatchers` and
 * the `_adminClients` list, which is read only under `_adminLock`.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using Newtonsoft.Json;
using Rennetor.Server.Data;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    /// <summary>
    /// Writes one `ActivityLog` with `IsFinancial` set; `PaidDateTime` is stamped with the current
    /// time only when `isPaid` is true, otherwise it stays null.
    /// </summary>
    private void LogFinancialActivity(int? empId, int? memberId, int computerNumber, string ip,
        string action, string details, decimal cost,
        PaymentType? paymentMethod = PaymentType.Cash, bool isPaid = true,
        int? productId = null, int? productCount = null,
        LogType logType = LogType.Financial, string? note = null)
    {
        try
        {
            var empName = ResolveEmployeeName(empId);
            var memberUsername = memberId.HasValue ? ResolveMemberUsername(memberId.Value) : "";
            // The stored balance is whatever `_db` holds at the moment of this call, so callers
            // decide whether it is a before or after figure; with no member it is null and the
            // username is empty.
            decimal? balBefore = memberId.HasValue ? _db.GetMemberBalance(memberId.Value) : (decimal?)null;
            _db.AddLog(new ActivityLog
            {
                EmployeeId = empId,
                EmployeeName = empName,
                MemberId = memberId,
                MemberUsername = memberUsername,
                ComputerNumber = computerNumber,
                IpAddress = ip,
                LogType = logType,
                Action = action,
                Details = details,
                IsFinancial = true,
                Cost = cost,
                UserBalance = balBefore,
                PaymentMethod = paymentMethod,
                Note = note,
                IsPaid = isPaid,
                PaidDateTime = isPaid ? DateTime.Now : null,
                ProductId = productId,
                ProductCount = productCount
            });
        }
        catch { /* never block a live session because of a log failure */ }
    }

    private decimal QuotePrepaidCharge(Computer computer, PricingProfile? profile, int minutes, int playerCount)
    {
        // Flat rate plus a per-player surcharge above `MinPlayers`, prorated by minutes. Example:
        // 90 min, rate 20, `MinPlayers` 2, 4 players, extra 5 gives 90 × (20 + 2 × 5) / 60 = 45.
        // Fewer players than the minimum is clamped to 0 extra, never a discount.
        var flat = (decimal)minutes * (computer.RatePerHour + Math.Max(0, playerCount - computer.MinPlayers) * computer.ExtraPlayerCostPerHour) / 60m;
        if (profile == null || minutes <= 0) return flat;
        var now = DateTime.Now;
        // With a profile, the quote covers a window from now to now plus the requested minutes.
        var result = PricingEngine.Calculate(profile, now, now.AddMinutes(minutes), playerCount, 0, 0, 0, LoadCurrency());
        // A non-positive profile total falls back to the flat amount.
        if (result.TotalCost <= 0) return flat;
        // Only the `baseAmount` part of the tuple from `ApplySession` is returned.
        return _db.GetTaxSettings().ApplySession(result.TotalCost).baseAmount;
    }

    private decimal ResolveSessionRatePerHour(Session session)
    {
        // Without a profile id, null is passed and `GetEffectiveRatePerHour` decides the rate.
        var profile = session.PricingProfileId.HasValue ? _db.GetPricingProfile(session.PricingProfileId.Value) : null;
        return session.GetEffectiveRatePerHour(profile);
    }

    /// <summary>
    /// The first computer with that number wins; no match yields an empty string.
    /// </summary>
    private string ComputerNameByNumber(int number) =>
        _computers.FirstOrDefault(c => c.Number == number)?.Name ?? "";

    private string ResolveEmployeeName(int? empId)
    {
        if (!empId.HasValue) return "";
        var e = _db.GetEmployees().Find(x => x.Id == empId.Value);
        // Username is preferred, then Name; a null id or unknown employee gives an empty string.
        return e?.Username ?? e?.Name ?? "";
    }

    private string ResolveMemberUsername(int memberId) =>
        _db.GetMemberById(memberId)?.Username ?? "";

    private async Task HandleScreenshotData(ConnectedClient client, NetworkMessage msg)
    {
        // A reply to a command goes to the admin who sent it; with no known asker, to every admin.
        if (_commandWatchers.TryGetValue(client.ComputerNumber, out var asker))
        {
            // Returning here keeps a watched reply from also reaching every other admin; the
            // watcher entry is left in place.
            await SendTo(asker, msg);
            return;
        }

        // The list is copied inside the lock so the awaited sends run without holding it.
        List<ConnectedClient> adminSnapshot;
        lock (_adminLock)
            adminSnapshot = new List<ConnectedClient>(_adminClients);

        foreach (var admin in adminSnapshot)
            await SendTo(admin, msg);
    }

    private void OnOfferSessionAutoSwitched(int computerId, Session newSession)
    {
        // Only a connection of type "client" at the new session's computer number is told the
        // session started.
        var client = _clients.Values.FirstOrDefault(
            c => c.ClientType == "client" && c.ComputerNumber == newSession.ComputerNumber);
        // The sends are not awaited, so the method returns at once and send failures are not
        // observed here.
        if (client != null)
            _ = SendTo(client, NetworkMessage.Create(MessageType.SessionStarted, newSession));

        List<ConnectedClient> adminSnapshot;
        lock (_adminLock)
            adminSnapshot = new List<ConnectedClient>(_adminClients);
        foreach (var admin in adminSnapshot)
            _ = SendTo(admin, NetworkMessage.Create(MessageType.SessionStartedNotify, newSession));
    }

    // ─── Financial report (per-date paid grouping) ───────────────

    private async Task HandleGetFinancialReport(ConnectedClient admin, NetworkMessage msg)
    {
        // Without "admin:reports" the handler stops and sends no report.
        if (!await CheckAdminPermission(admin, "admin:reports")) return;

        dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        DateTime from = (DateTime)data.From;
        DateTime to = (DateTime)data.To;
        // `UsePaidVoidDate` is optional; when absent it counts as false and rows are grouped by
        // their usual date.
        bool bucketByPaidDate = data.UsePaidVoidDate != null && (bool)data.UsePaidVoidDate;
        // The request is logged with zero cost as an Employee entry before any data is fetched.
        LogActivity(admin.Employee?.Id, "report_generated",
            $"Financial report {from:yyyy-MM-dd} → {to:yyyy-MM-dd} by {admin.Employee?.Username ?? "admin"}",
            0, null, admin.IpAddress, LogType.Employee);

        var callerEmp = admin.Employee;
        // Expenses are shown only to a full-access employee or one holding "admin:viewexpenses"; a
        // connection with no employee gets an empty list.
        bool canSeeExpenses = callerEmp != null && (callerEmp.IsFullAccess ||
                              PermissionKey.Has(callerEmp.Permissions, "admin:viewexpenses"));
        var payload = new FinancialReportPayload
        {
            Sessions = _db.GetSessionsInRange(from, to, bucketByPaidDate),
            BalanceTransactions = _db.GetBalanceTransactionsInRange(from, to),
            StandaloneProducts = _db.GetStandaloneProductsInRange(from, to, bucketByPaidDate),
            TimeCredits = _db.GetTimeCreditsInRange(from, to, bucketByPaidDate),
            Offers = _db.GetMemberOffersInRange(from, to, bucketByPaidDate),
            Expenses = canSeeExpenses
                ? _db.GetExpensesInRange(from, to, 5000)
                : new List<Expense>()     // non-expense admins keep every non-expense row
        };
        await SendTo(admin, NetworkMessage.Create(MessageType.FinancialReportData, payload));
    }

    private async Task HandleGetFinancialAdjustments(ConnectedClient admin, NetworkMessage msg)
    {
        // Needs "admin:editfinancial", not the reports permission; `MemberId`, `From` and `To`
        // must all be present in the payload.
        if (!await CheckAdminPermission(admin, "admin:editfinancial")) return;
        dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId = (int)data.MemberId;
        DateTime from = (DateTime)data.From;
        DateTime to = (DateTime)data.To;

        // Per-member drill-down: the latest 100 rows of each kind, newest first.
        // Sessions, products and time credits are bucketed by paid/voided date.
        var payload = new FinancialReportPayload
        {
            Sessions = _db.GetSessionsInRange(from, to, true)
                        .Where(s => s.MemberId == memberId)
                        .OrderByDescending(s => s.DatePaid ?? s.VoidedAt ?? s.StartTime)
                        .Take(100).ToList(),
            BalanceTransactions = _db.GetBalanceTransactionsInRange(from, to)
                        .Where(b => b.MemberId == memberId)
                        .OrderByDescending(b => b.DateTime)
                        .Take(100).ToList(),
            StandaloneProducts = _db.GetStandaloneProductsInRange(from, to, true)
                        .Where(p => p.MemberId == memberId)
                        .OrderByDescending(p => p.PaidAt ?? p.VoidedAt ?? p.AddedAt)
                        .Take(100).ToList(),
            TimeCredits = _db.GetTimeCreditsInRange(from, to, true)
                        .Where(t => t.MemberId == memberId)
                        .OrderByDescending(t => t.PaidAt ?? t.VoidedAt ?? t.AddedAt)
                        .Take(100).ToList(),
            Offers      = _db.GetMemberOffersInRange(from, to, true)
                        .Where(o => o.MemberId == memberId)
                        .OrderByDescending(o => o.PaidAt)
                        .Take(100).ToList(),
        };
        // The reply reuses the report payload shape under a different message type; offers there
        // are ordered by `PaidAt` alone.
        await SendTo(admin, NetworkMessage.Create(MessageType.FinancialAdjustmentsList, payload));
    }
}
