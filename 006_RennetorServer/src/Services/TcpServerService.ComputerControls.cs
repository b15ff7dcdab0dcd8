using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleSettleGuestOnPayAll(ConnectedClient admin, NetworkMessage msg)
    {
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int memberId = (int)p.MemberId;
        var member = _db.GetMemberById(memberId);
        if (member == null || !member.IsGuest)
        {
            await SendOk(admin, "Not a guest — nothing to settle.");
            return;
        }

        _db.SettleGuestWalletAndCredits(memberId);
        LogActivity(admin.Employee?.Id, "guest_wallet_settled",
            $"Guest {ResolveMemberUsername(memberId)} wallet cleared after Pay All (balance + time credit zeroed, credits marked used)",
            0, memberId, admin.IpAddress, LogType.Financial);
        await BroadcastMemberUpdateAsync(memberId);
        await SendOk(admin, "Guest wallet settled.");
    }

    // ── Time Credits ──────────────────────────────────────────────────────

    private async Task HandleGetTimeCredits(ConnectedClient admin, NetworkMessage msg)
    {
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int memberId = (int)p.MemberId;
        int? sessionId = p.UserSessionId != null ? (int?)p.UserSessionId : null;
        var list = _db.GetTimeCredits(memberId, sessionId);
        await SendTo(admin, NetworkMessage.Create(MessageType.TimeCreditList, list));
    }

    private async Task HandleGetTimeCreditPresets(ConnectedClient admin)
    {
        var list = _db.GetTimeCreditPresets();
        await SendTo(admin, NetworkMessage.Create(MessageType.TimeCreditPresetList, list));
    }

    private async Task HandleSaveTimeCreditPresets(ConnectedClient admin, NetworkMessage msg)
    {
        var presets = msg.GetPayload<List<TimeCreditPreset>>()!;
        _db.SaveTimeCreditPresets(presets);
        await SendOk(admin, "Presets saved.");
    }

    private async Task HandleResolveTimeCredit(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:transferdebt")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int sessionId = (int)p.SessionId;
        var session = _db.GetSession(sessionId);
        if (session == null) { await SendError(admin, "Session not found."); return; }
        _db.SetSessionTimeCreditResolved(sessionId);
        LogActivity(admin.Employee?.Id, "time_credit_resolved",
            $"Session #{sessionId} unused time written off",
            session.ComputerNumber, session.MemberId, admin.IpAddress, LogType.Session);
        if (session.MemberId.HasValue) await BroadcastMemberUpdateAsync(session.MemberId.Value);
        await SendOk(admin, "Marked as done.");
    }

    private async Task HandleLock(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:lockcomputer")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        lock (_computersLock) { var c = Find(computerNumber); if (c != null) c.Status = ComputerStatus.Locked; }
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.ComputerLocked, new { Reason = "locked" }));
        await SendOk(admin, $"{ResolveDeviceName(computerNumber)} locked");
        await NotifyAdmins(computerNumber);
    }

    private async Task HandleSetLogoutDisallowed(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:disallowlogout")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        bool disallowed = p.Disallowed != null && (bool)p.Disallowed;
        Computer? comp;
        lock (_computersLock)
        {
            comp = Find(computerNumber);
            if (comp != null) comp.LogoutDisallowed = disallowed;
        }
        if (comp == null) { await SendError(admin, "Unknown device"); return; }
        SendLogoutButtonState(computerNumber, comp.ActiveMemberId);
        await SendOk(admin, disallowed ? $"Logout disallowed on {ResolveDeviceName(computerNumber)}" : $"Logout re-allowed on {ResolveDeviceName(computerNumber)}");
        await NotifyAdmins(computerNumber);
    }

    private async Task HandleReserve(ConnectedClient admin, NetworkMessage msg, bool reserve)
    {
        if (!await CheckAdminPermission(admin, "admin:reservecomputer")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        Computer? comp;
        lock (_computersLock)
        {
            comp = Find(computerNumber);
            if (comp != null)
            {
                comp.IsReserved = reserve;
                if (!reserve && comp.Status == ComputerStatus.Free) comp.IdleSince = DateTime.Now;
            }
        }
        if (comp != null) _db.SetComputerReserved(comp.Id, reserve);
        SendToPC(computerNumber, reserve
            ? NetworkMessage.Create(MessageType.ComputerLocked, new LockComputerMessage("reserved"))
            : NetworkMessage.Create(MessageType.ComputerUnlocked, new UnlockComputerMessage()));
        await SendOk(admin, $"{ResolveDeviceName(computerNumber)} {(reserve ? "reserved" : "unreserved")}");
        await NotifyAdmins(computerNumber);
    }

    private async Task HandleMarkOutOfOrder(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:markoutoforder")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        Computer? comp;
        lock (_computersLock) { comp = Find(computerNumber); if (comp != null) { comp.Status = ComputerStatus.Locked; comp.IsOutOfOrder = true; } }
        if (comp != null) _db.SetComputerOutOfOrder(comp.Id, true);
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.ComputerLocked, new LockComputerMessage("outoforder")));
        await SendOk(admin, $"{ResolveDeviceName(computerNumber)} marked out of order");
        await NotifyAdmins(computerNumber);
    }

    private async Task HandleUnmarkOutOfOrder(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:markoutoforder")) return;
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        Computer? comp;
        lock (_computersLock)
        {
            comp = Find(computerNumber);
            if (comp != null)
            {
                comp.IsOutOfOrder = false;
                if (comp.Status == ComputerStatus.Locked)
                {
                    comp.Status = comp.IsConnected ? ComputerStatus.Free : ComputerStatus.Offline;
                    if (comp.Status == ComputerStatus.Free) comp.IdleSince = DateTime.Now;
                }
            }
        }
        if (comp != null) _db.SetComputerOutOfOrder(comp.Id, false);
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.ComputerUnlocked, new UnlockComputerMessage()));
        await SendOk(admin, $"{ResolveDeviceName(computerNumber)} back in order");
        await NotifyAdmins(computerNumber);
    }

    /// <summary>
    /// Plain text, a "__CMD__WARN::" warning or any other "__CMD__" command goes to the PC as is;
    /// the PC's replies (screenshot, process list, command result, install check) are relayed to
    /// the admin who sent the command by HandleScreenshotData.
    /// </summary>
    private async Task HandleSendMessage(ConnectedClient admin, NetworkMessage msg)
    {
        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        int computerNumber = (int)p.ComputerNumber;
        string text = p.Message != null ? (string)p.Message : "";

        string? requiredPerm = null;
        if (text.StartsWith("__CMD__VOLUME::")) requiredPerm = "admin:setvolume";
        else if (text.StartsWith("__CMD__WARN::") || !text.StartsWith("__CMD__")) requiredPerm = "admin:sendmessage";
        if (requiredPerm != null && !await CheckAdminPermission(admin, requiredPerm)) return;

        // The PC's reply to a command goes back to the admin who sent it.
        if (text.StartsWith("__CMD__") && !text.StartsWith("__CMD__WARN::"))
            _commandWatchers[computerNumber] = admin;
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.MessageReceived, new AdminMessage(text)));

        if (text.StartsWith("__CMD__WARN::"))
            LogActivity(admin.Employee?.Id, "admin_warning_sent", $"To: [{ResolveDeviceName(computerNumber)}] {text["__CMD__WARN::".Length..]}",
                computerNumber, null, admin.IpAddress);
        else if (!text.StartsWith("__CMD__"))
            LogActivity(admin.Employee?.Id, "admin_message_sent", $"To: [{ResolveDeviceName(computerNumber)}] {text}",
                computerNumber, null, admin.IpAddress);

        if (!text.StartsWith("__CMD__") || text.StartsWith("__CMD__WARN::"))
            await SendOk(admin, $"Message sent to {ResolveDeviceName(computerNumber)}");
    }
}
