/*
 * Handles admin requests to add, update and soft-delete members, and maps a payment method id to a
 * sale type and display text. Each handler reads the message payload and applies its guards. It
 * then writes through _db, replies to the requesting admin with SendOk or SendError, and finally
 * broadcasts the change. Update and delete also record an activity log entry before replying.
 */
using System.IO.Compression;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

/// <summary>TCP server service.</summary>
public partial class TcpServerService
{
    private async Task HandleAddMember(ConnectedClient admin, NetworkMessage msg)
    {
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        // When FirstLoginOnly is true, the full name, phone and birth date are stored blank and an
        // empty password is passed, so those details are left unset.
        bool firstLoginOnly = (bool)(d.FirstLoginOnly != null && (bool)d.FirstLoginOnly);
        string? birthDate = d.BirthDate != null ? (string?)d.BirthDate : null;
        if (string.IsNullOrWhiteSpace(birthDate)) birthDate = null;
        // If the payload has no UserGroupId, the database's default member group is used.
        int defaultUg = (d.UserGroupId != null) ? (int)d.UserGroupId : _db.GetDefaultMemberUserGroupId();
        Member m = new Member
        {
            Username   = (string)d.Username,
            FullName   = firstLoginOnly ? "" : (string)(d.FullName ?? ""),
            Phone      = firstLoginOnly ? "" : (string)(d.Phone ?? ""),
            Balance    = (decimal)(d.Balance ?? 0m),
            UserGroupId = defaultUg,
            BirthDate  = firstLoginOnly ? null : birthDate
        };
        try
        {
            int id = _db.AddMember(m, firstLoginOnly ? "" : (string)(d.Password ?? ""), firstLoginOnly);
            await SendOk(admin, $"Member '{m.Username}' added (ID:{id})");
            BroadcastMemberAddedAsync(id);
        }
        catch (Exception ex)
        {
            // A database error whose message contains "UNIQUE" (any case) is reported as a
            // duplicate username; any other error message is sent to the admin as is.
            string err = ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                ? $"A user with username '{m.Username}' already exists."
                : ex.Message;
            await SendError(admin, err);
        }
    }
    private async Task HandleUpdateMember(ConnectedClient admin, NetworkMessage msg)
    {
        Member m = msg.GetPayload<Member>();

        // The guestsales account is refused whether it is matched by username or by id.
        if (m.Username == "guestsales" || m.Id == _db.GetGuestSalesMemberId()) { await SendError(admin, "The guestsales account cannot be modified."); return; }

        _db.UpdateMember(m);
        string modName = ResolveEmployeeName(admin.Employee?.Id);
        LogActivity(admin.Employee?.Id, "profile_updated", "Profile updated for " + m.Username + " by " + modName, 0, m.Id, admin.IpAddress);
        await SendOk(admin, "Member updated");
        BroadcastMemberUpdateAsync(m.Id);
    }
    private async Task HandleDeleteMember(ConnectedClient admin, NetworkMessage msg)
    {
        // The permission check comes first, so the payload is not read when it fails.
        if (!await CheckAdminPermission(admin, "admin:deletemember")) return;
        dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int memberId = (int)d.MemberId;
        if (memberId == _db.GetGuestSalesMemberId()) { await SendError(admin, "The guestsales account cannot be deleted."); return; }
        // If no member has this id, the null result fails the guest test and the soft delete still
        // runs.
        if (_db.GetMemberById(memberId)?.IsGuest == true) { await SendError(admin, "Guest accounts cannot be deleted."); return; }
        _db.DeleteMemberSoft(memberId);
        LogActivity(admin.Employee?.Id, "member_deleted", $"Member {memberId} soft-deleted by {admin.Employee?.Username ?? "admin"}", 0, memberId, admin.IpAddress);
        await SendOk(admin, "Member deleted");
        BroadcastMemberDeletedAsync(memberId);
    }
    private (PaymentType SaleType, string PaymentMethodName, string Display) ResolvePaymentDisplay(int pmId)
    {
        // A pmId of zero or less skips the lookup; pmId 0 gives (Cash, "Cash", "Cash").
        PaymentMethod? pm = pmId > 0 ? _db.GetPaymentMethodById(pmId) : null;
        // An unlisted or missing type falls back to Cash; for example, Pos becomes Card and
        // MobileTransfer becomes External.
        PaymentType saleType = pm?.Type switch
        {
            PaymentMethodType.Cash => PaymentType.Cash,
            PaymentMethodType.Balance => PaymentType.Balance,
            PaymentMethodType.Pos => PaymentType.Card,
            PaymentMethodType.MobileTransfer => PaymentType.External,
            _ => PaymentType.Cash
        };
        string pmName = pm?.Name ?? "Cash";
        // A method with a bank account shows as "Name (account)", and one without shows only its
        // name.
        string display = pm == null ? "Cash"
            : !string.IsNullOrWhiteSpace(pm.BankAccount) ? pm.Name + " (" + pm.BankAccount + ")"
            : pm.Name;
        return (saleType, pmName, display);
    }
}
