/*
 * Admin request handlers for debtor dismissal, guest debt transfer, credit limits and username
 * changes. Each handler reads fields from the message's JSON payload, calls _db to make the
 * change, and some write an activity log entry. They then push fresh member data to admin clients
 * and answer the requesting admin with SendOk or SendError. The admin client list is shared state
 * guarded by _adminLock, so broadcasts copy it under the lock and send outside it.
 */
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleDismissDebtor(ConnectedClient admin, NetworkMessage msg)
    {
        var o = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId = (int)o.MemberId;

        // The database change comes first, so the broadcasts that follow carry the updated
        // dismissed list and member record.
        _db.DismissDebtor(memberId);
        await BroadcastDismissedDebtorListAsync();
        await BroadcastMemberUpdateAsync(memberId);
        await SendOk(admin, "Dismissed");
    }

    // Pushes the current dismissed-debtor id list to all connected admin
    // clients.
    private async Task BroadcastDismissedDebtorListAsync()
    {
        var ids = _db.GetDismissedDebtorIds();
        List<ConnectedClient> admins;
        // Snapshotting the list under the lock lets the awaited sends run without holding it, so
        // clients can connect or disconnect meanwhile.
        lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);

        foreach (var a in admins)
            await SendTo(a, NetworkMessage.Create(MessageType.DismissedDebtorList, ids));
    }

    // Notifies all connected admin clients that two guest member records have
    // been swapped.
    private async Task BroadcastGuestIdentitySwapAsync(int memberIdA, int memberIdB)
    {
        List<ConnectedClient> admins;
        lock (_adminLock) admins = new List<ConnectedClient>(_adminClients);

        foreach (var a in admins)
            await SendTo(a, NetworkMessage.Create(MessageType.GuestIdentitySwapped,
                new { MemberIdA = memberIdA, MemberIdB = memberIdB }));
    }

    // Moves all of the guest's remaining outstanding debt to the chosen
    // regular member (by username).
    private async Task HandleTransferGuestDebtToMember(ConnectedClient admin, NetworkMessage msg)
    {
        var o = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int guestId = (int)o.GuestMemberId;
        string destUsername = (string)o.DestUsername;

        var guest = _db.GetMemberById(guestId);
        if (guest == null || !guest.IsGuest)
        {
            await SendError(admin, "Source account is not a guest.");
            return;
        }
        var dest = _db.GetMemberByUsername(destUsername);
        // An inactive or guest destination is treated as not found, so the admin gets the same
        // error as for an unknown username.
        if (dest != null && (!dest.IsActive || dest.IsGuest))
            dest = null;
        if (dest == null)
        {
            await SendError(admin, $"Member '{destUsername}' not found.");
            return;
        }

        // The balance is read before the move so the summary and logs record the amount that was
        // transferred; a missing record counts as 0.
        var owing = _db.GetMemberWithOutstanding(guestId)?.Outstanding ?? 0m;
        _db.MoveGuestDebtToMember(guestId, dest.Id);
        _db.ClearTrackedLogout(guestId);

        var summary = $"{guest.Username} → {dest.Username} (all outstanding debt): {MoneyFormatter.Format(owing, LoadCurrency())}";

        // Two identical entries are written, one under the destination member and one under the
        // guest, so the transfer shows in both members' histories.
        LogFinancialActivity(admin.Employee?.Id, dest.Id, 0, admin.IpAddress,
            "guest_debt_transferred", summary, owing, null, false, null, null,
            LogType.Financial);
        LogFinancialActivity(admin.Employee?.Id, guestId, 0, admin.IpAddress,
            "guest_debt_transferred", summary, owing, null, false, null, null,
            LogType.Financial);

        await BroadcastMemberUpdateAsync(guestId);
        await BroadcastMemberUpdateAsync(dest.Id);
        await SendOk(admin, $"Transferred {guest.Username}'s debt to {dest.Username}.");
    }

    private async Task HandleSetMaxDebt(ConnectedClient admin, NetworkMessage msg)
    {
        // The handler stops here when the permission check fails, which makes no change and leaves
        // any reply to CheckAdminPermission.
        if (!await CheckAdminPermission(admin, "admin:changecreditlimit")) return;

        var o = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId = (int)o.MemberId;
        decimal newMax = (decimal)o.MaxDebt;
        _db.SetMemberMaxDebt(memberId, newMax);
        LogActivity(admin.Employee?.Id, "credit_limit_changed",
            $"Credit limit set to {MoneyFormatter.Format(newMax, LoadCurrency())} by {admin.Employee?.Username ?? "admin"}",
            logType: LogType.Employee, computerNumber: 0, memberId: memberId,
            ip: admin.IpAddress);
        await SendOk(admin, "Credit limit updated");
        // The broadcast is not awaited, so the admin's reply does not wait on sends to other
        // clients.
        _ = BroadcastMemberUpdateAsync(memberId);
    }

    private async Task HandleChangeUsername(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:changeusername")) return;

        var o = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int memberId         = (int)o.MemberId;
        string newUsername   = (string)o.NewUsername;

        if (string.IsNullOrWhiteSpace(newUsername))
        { await SendError(admin, "Username cannot be empty."); return; }

        // A missing member does not stop the handler here, because null compared with true is
        // false.
        if (_db.GetMemberById(memberId)?.IsGuest == true)
        { await SendError(admin, "Guest accounts' username cannot be changed."); return; }

        // If the member is not found, the log falls back to the id, for example "#42" for member
        // 42.
        var oldUsername = _db.GetMemberById(memberId)?.Username ?? $"#{memberId}";

        // ChangeUsername gets the trimmed name and reports failures through err, which becomes the
        // admin's error message.
        var (ok, err) = _db.ChangeUsername(memberId, newUsername.Trim());
        if (ok)
        {
            LogActivity(admin.Employee?.Id, "username_changed",
                $"'{oldUsername}' → '{newUsername}' by {admin.Employee?.Username ?? "admin"}",
                logType: LogType.Employee, computerNumber: 0, memberId: memberId,
                ip: admin.IpAddress);
            await SendOk(admin, $"Username changed to '{newUsername}'");
            _ = BroadcastMemberUpdateAsync(memberId);
        }
        else
        {
            await SendError(admin, err);
        }
    }
}
