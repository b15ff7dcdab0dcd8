/*
 * Handles member-related requests on the TCP server. It tracks which app each computer reports as
 * playing and records each computer's running apps. It also answers requests for the online member
 * list, a member's recent transactions and their milestone progress. Payloads are read as dynamic
 * JSON, and every handler swallows exceptions, so a malformed request gets no reply. The
 * `_currentlyPlaying` map is keyed by computer number and shared between `HandleCurrentlyPlaying`
 * and `BuildOnlineMemberList`, so each change to it is followed by a fresh broadcast of the member
 * list.
 */
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleCurrentlyPlaying(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            // A missing `AppName` property yields null here rather than throwing, which then
            // clears the entry below.
            string? appName = data.AppName != null ? (string?)data.AppName : null;

            // A null, empty or whitespace name removes the computer's entry, so its member is
            // listed with no app; any other name overwrites the previous one.
            if (string.IsNullOrWhiteSpace(appName))
                _currentlyPlaying.TryRemove(client.ComputerNumber, out _);
            else
                _currentlyPlaying[client.ComputerNumber] = appName;

            // Every update, including a clear, pushes the rebuilt list to all "client"
            // connections.
            await BroadcastOnlineMembersAsync();
        }
        catch { }
    }

    private async Task HandleRunningAppsUpdate(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            var apps = data.Apps != null
                ? ((Newtonsoft.Json.Linq.JArray)data.Apps).Select(x => (string)x!).ToList()
                : new List<string>();

            Computer? computer;
            // Only the lookup is done under `_computersLock`; the returned object is then updated
            // outside it.
            lock (_computersLock) { computer = Find(client.ComputerNumber); }
            // Reports from an unknown computer number are dropped without notifying admins.
            if (computer == null) return;

            // Stored as one comma-separated string, e.g. ["a","b"] becomes "a, b", and an absent
            // or empty list becomes "".
            computer.RunningApps = string.Join(", ", apps);
            await NotifyAdmins(client.ComputerNumber);
        }
        catch { }
    }

    private async Task HandleGetOnlineMembers(ConnectedClient client)
    {
        try
        {
            var members = BuildOnlineMemberList();
            await SendTo(client, NetworkMessage.Create(MessageType.OnlineMemberList, members));
        }
        catch { }
    }

    // Builds the current online member list from open sessions only.
    private List<OnlineMemberInfo> BuildOnlineMemberList()
    {
        var result = new List<OnlineMemberInfo>();
        var openSessions = _db.GetOpenSessions();
        foreach (var s in openSessions)
        {
            // Sessions without a member name or belonging to "Guest" are left out of the list.
            if (string.IsNullOrWhiteSpace(s.MemberName) || s.MemberName == "Guest") continue;
            // Computers with no reported app get a null `AppName`, since `TryGetValue` leaves the
            // out value at its default.
            _currentlyPlaying.TryGetValue(s.ComputerNumber, out var appName);
            result.Add(new OnlineMemberInfo
            {
                ComputerNumber = s.ComputerNumber,
                ComputerName   = ResolveDeviceName(s.ComputerNumber),
                MemberName     = s.MemberName,
                SessionType    = s.Type.ToString(),
                AppName        = appName
            });
        }
        return result;
    }

    // Broadcasts the current online member list to all connected clients of type "client".
    private async Task BroadcastOnlineMembersAsync()
    {
        var members = BuildOnlineMemberList();
        // Only connections whose `ClientType` is exactly "client" receive the broadcast, one
        // awaited send at a time.
        var admins  = _clients.Values.Where(c => c.ClientType == "client").ToList();
        foreach (var admin in admins)
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberPlayingBroadcast, members));
    }

    // Returns recent sessions, time credits, products, and balance movements for a member.
    private async Task HandleGetMemberTransactions(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int memberId = (int)req.MemberId;
            // The cutoff uses local time, so it must match how the stored timestamps are recorded.
            var cutoff = DateTime.Now.AddDays(-7); // only show last 7 days

            // Sessions are fetched with a limit argument of 200 and then narrowed to the last
            // seven days.
            var sessions = _db.GetMemberSessions(memberId, 200)
                .Where(s => s.StartTime >= cutoff).ToList();
            // Voided credits are excluded so they neither show nor appear as amounts.
            var credits = _db.GetTimeCredits(memberId, null, cutoff)
                .Where(c => !c.IsVoided).ToList();
            var products = _db.GetProductsForMemberSince(memberId, cutoff);
            // Only the four balance actions are kept; every other log entry for the member is
            // discarded.
            var walletLogs = _db.GetLogsForMember(memberId, 7, 0, 0)
                .Where(l => l.Action is "balance_topup" or "balance_withdrawn"
                                     or "balance_transfer" or "balance_transfer_in")
                .ToList();

            var items = new List<MemberTransactionItem>();

            // Session costs are negated because they are charges, and sessions are always shown as
            // paid with no status text.
            foreach (var s in sessions)
                items.Add(new MemberTransactionItem
                {
                    Date = s.StartTime,
                    Type = "Session",
                    Amount = -s.TotalCost,
                    Description = $"{s.Type} session — {ResolveDeviceName(s.ComputerNumber)}",
                    IsPaid = true,
                    PaymentStatus = ""
                });

            foreach (var c in credits)
                items.Add(new MemberTransactionItem
                {
                    Date = c.AddedAt,
                    Type = "Time Credit",
                    Amount = c.Amount,
                    Description = string.IsNullOrWhiteSpace(c.Notes) ? "Time credit" : c.Notes!,
                    IsPaid = c.IsPaid,
                    PaymentStatus = c.IsPaid ? "Paid" : "Unpaid"
                });

            // Product prices are negated as charges, and the quantity is appended only when more
            // than one was bought.
            foreach (var p in products)
                items.Add(new MemberTransactionItem
                {
                    Date = p.AddedAt,
                    Type = "Product",
                    Amount = -p.NetPrice,
                    Description = p.Quantity > 1 ? $"{p.ProductName} ×{p.Quantity}" : p.ProductName,
                    IsPaid = p.IsPaid,
                    PaymentStatus = p.IsPaid ? "Paid" : "Unpaid"
                });

            // Top-ups and incoming transfers are positive and the rest negative; e.g. a
            // `balance_withdrawn` log with `Cost` 50 becomes "Withdraw" with -50. The description
            // falls back from `Note` to `Details` to a generic label.
            foreach (var l in walletLogs)
                items.Add(new MemberTransactionItem
                {
                    Date = l.DateTime,
                    Type = l.Action == "balance_topup" ? "Top-up"
                     : l.Action == "balance_transfer"    ? "Transfer Out"
                     : l.Action == "balance_transfer_in" ? "Transfer In"
                     : "Withdraw",
                    Amount = (l.Action == "balance_topup" || l.Action == "balance_transfer_in") ? l.Cost : -l.Cost,
                    Description = !string.IsNullOrWhiteSpace(l.Note) ? l.Note
                                : !string.IsNullOrWhiteSpace(l.Details) ? l.Details
                                : l.Action == "balance_topup" ? "Balance top-up"
                                : l.Action == "balance_transfer" ? "Balance transfer out"
                                : l.Action == "balance_transfer_in" ? "Balance transfer in"
                                : "Balance withdrawal",
                    IsPaid = true,
                    PaymentStatus = ""
                });

            // Sorted newest first across all four sources, since each source was appended as a
            // separate block.
            items.Sort((a, b) => b.Date.CompareTo(a.Date));
            await SendTo(client, NetworkMessage.Create(MessageType.MemberTransactionList, items));
        }
        catch { }
    }

    // Builds milestone progress for a member using admin-configured thresholds.
    private async Task HandleGetMilestoneProgress(ConnectedClient client, NetworkMessage msg)
    {
        try
        {
            dynamic req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int memberId = (int)req.MemberId;
            var member = _db.GetMemberById(memberId);
            // An unknown member id produces no response at all.
            if (member == null) return;

            // Inactive milestones are skipped and the rest are ordered by ascending threshold.
            var configs = _db.GetMilestoneConfigs().Where(c => c.IsActive).OrderBy(c => c.ThresholdValue).ToList();
            var items = configs.Select(c =>
            {
                // Repeatable milestones report how many times they were awarded; one-off
                // milestones report only 0 or 1.
                int awardCount = c.IsRepeatable
                    ? _db.GetMilestoneAwardCount(memberId, c.Id)
                    : _db.HasMilestoneBeenAwarded(memberId, c.Id) ? 1 : 0;
                // Any metric other than `TotalSpending` is compared in hours, derived by dividing
                // the member's minutes by 60.
                decimal current = c.Metric == MilestoneMetric.TotalSpending
                    ? member.TotalSpent
                    : (decimal)(member.TotalMinutesUsed / 60);
                return new MilestoneItemInfo
                {
                    Name        = c.Name,
                    Description = c.Description,
                    Metric      = c.Metric.ToString(),
                    Threshold   = (decimal)c.ThresholdValue,
                    CurrentValue= current,
                    IsEarned    = awardCount > 0,
                    IsRepeatable= c.IsRepeatable,
                    AwardCount  = awardCount
                };
            }).ToList();

            // A milestone counts as earned once it has at least one award, whatever the current
            // value shows.
            int earned = items.Count(i => i.IsEarned);
            var progress = new MilestoneProgressInfo
            {
                TotalSpent     = member.TotalSpent,
                TotalMinutes   = (long)member.TotalMinutesUsed,
                MilestonesEarned = earned,
                Milestones     = items
            };
            await SendTo(client, NetworkMessage.Create(MessageType.MilestoneProgressData, progress));
        }
        catch { }
    }
}
