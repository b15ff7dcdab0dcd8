/*
 * Handles two client requests: a member moving money from their own account to another member's,
 * and an admin unlocking a station. The transfer handler rejects the request with a
 * TransferBalanceResult at the first failed check, in this order: the setting, the active member
 * session, the amount, the password, the funds, and the receiver. After a successful database
 * transfer it writes one log entry for each side. It then refreshes the running session budgets of
 * both members, notifies admins and broadcasts both member records. The unlock handler changes a
 * station's status under _computersLock, then messages the station and the admins.
 */
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task Handle_ClientTransferBalance(ConnectedClient client, NetworkMessage msg)
    {
        // The setting defaults to "1", so transfers are allowed unless a stored value other than
        // "1" exists.
        if (_db.GetSetting("AllowBalanceTransfer", "1") != "1")
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = 0, Message = "Balance transfer is not enabled." }));
            return;
        }

        var activeSession = _sessionService.GetActiveSession(client.ComputerId);
        // The null-conditional sends both "no session" and "session without a member" down this
        // branch.
        if (activeSession?.Session.MemberId == null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = 0, Message = "No active member session." }));
            return;
        }

        int senderMemberId = activeSession.Session.MemberId.Value;
        // The payload is expected to carry Password, DestUsername and Amount fields.
        dynamic data = JsonConvert.DeserializeObject(msg.Payload);
        string password = (string)data.Password;
        string destUsername = (string)data.DestUsername;
        decimal amount = (decimal)data.Amount;

        // Zero and negative amounts stop here, so a transfer can never move money from the
        // receiver to the sender.
        if (amount <= 0)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = 0, Message = "Amount must be greater than zero." }));
            return;
        }

        // Authenticate sender
        var sender = _db.GetMemberById(senderMemberId);
        // A missing sender record and a wrong password both produce the same "Incorrect password."
        // reply.
        if (sender == null || DatabaseService.HashPassword(password) != sender.PasswordHash)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = 0, Message = "Incorrect password." }));
            return;
        }

        // Check sufficient balance (accounting for current session cost)
        int secondsElapsed = (int)(DateTime.Now - activeSession.TrueStart).TotalSeconds;
        // The running session cost is elapsed seconds times the hourly rate divided by 3600, plus
        // PriorUserSessionCost; sessions of the default type count as zero. For example, 1800 s at
        // 4.00/hour is 2.00, and a prior cost of 0.50 gives 2.50.
        decimal currentSessionCost = activeSession.Session.Type != default(SessionType)
            ? ((decimal)secondsElapsed * activeSession.Session.RatePerHour / 3600m)
              + activeSession.PriorUserSessionCost
            : 0m;

        // This first check compares the amount against the cash Balance alone, without
        // TimeBalance.
        if (sender.Balance < amount)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = Math.Max(0, sender.Balance + sender.TimeBalance - currentSessionCost), Message = "Insufficient balance." }));
            return;
        }

        // This second check uses Balance plus TimeBalance minus the running cost. With a balance
        // of 10, a time balance of 2 and a cost of 2.50, the limit is 9.50, so an amount of 10
        // passes the first check but fails here.
        decimal senderBalanceAfter = sender.Balance + sender.TimeBalance - currentSessionCost;
        if (amount > senderBalanceAfter)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = Math.Max(0, senderBalanceAfter), Message = "Insufficient balance after accounting for current session cost." }));
            return;
        }

        var receiver = _db.GetMemberByUsername(destUsername);
        // Inactive and guest accounts get the same "not found" reply as unknown usernames.
        if (receiver != null && (!receiver.IsActive || receiver.IsGuest))
            receiver = null;

        if (receiver == null)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = Math.Max(0, senderBalanceAfter), Message = $"Member '{destUsername}' not found." }));
            return;
        }

        // The self-transfer check runs after the lookup because it compares member ids, not
        // usernames.
        if (receiver.Id == senderMemberId)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = Math.Max(0, senderBalanceAfter), Message = "Cannot transfer to yourself." }));
            return;
        }

        // Transfer balance
        var (transferOk, transferError) = _db.TransferBalance(senderMemberId, receiver.Id, amount, currentSessionCost);
        // The running session cost is also passed to TransferBalance. If it fails, its error text
        // goes to the client unchanged, and no logs, budget updates or broadcasts happen.
        if (!transferOk)
        {
            await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
                new { Success = false, NewBalance = Math.Max(0, senderBalanceAfter), Message = transferError }));
            return;
        }

        // The balance is reread from the database, so the logs and the reply show the stored value
        // rather than local arithmetic.
        decimal senderNewBalance = _db.GetMemberBalance(senderMemberId);

        string currency = LoadCurrency();
        string formattedAmount = Rennetor.Shared.Helpers.MoneyFormatter.Format(amount, currency);

        _db.AddLog(new ActivityLog
        {
            Action = "balance_transfer",
            Details = $"{sender.Username} → {receiver.Username}: {formattedAmount}",
            IsFinancial = true,
            Cost = amount,
            UserBalance = senderNewBalance,
            MemberId = senderMemberId,
            MemberUsername = sender.Username,
            ComputerNumber = client.ComputerNumber,
            DateTime = DateTime.Now
        });
        // The incoming entry has the same details and amount as the outgoing one. It reads the
        // receiver's balance at the moment it is logged.
        _db.AddLog(new ActivityLog
        {
            Action = "balance_transfer_in",
            Details = $"{sender.Username} → {receiver.Username}: {formattedAmount}",
            IsFinancial = true,
            Cost = amount,
            UserBalance = _db.GetMemberBalance(receiver.Id),
            MemberId = receiver.Id,
            MemberUsername = receiver.Username,
            ComputerNumber = client.ComputerNumber,
            DateTime = DateTime.Now
        });

        // Update sender's session budget
        if (_sessionService.UpdateMemberSessionBudget(client.ComputerId, senderNewBalance))
        {
            // The session is fetched again after the budget update so the TimeUpdate carries the
            // recalculated remaining seconds.
            var senderSession = _sessionService.GetActiveSession(client.ComputerId);
            if (senderSession != null)
            {
                int senderSeconds = (int)(DateTime.Now - senderSession.TrueStart).TotalSeconds;
                SendToPC(client.ComputerNumber, NetworkMessage.Create(MessageType.TimeUpdate,
                    new { RemainingSeconds = senderSession.Session.TimeRemainingSeconds, SecondsElapsed = senderSeconds }));
            }
        }
        // Admins are notified about the sender's station whether or not the budget changed.
        await NotifyAdmins(client.ComputerNumber);

        // Update receiver's session budget
        var receiverSession = _sessionService.GetActiveSessionByMemberId(receiver.Id);
        // A receiver without an active session gets only the broadcast below.
        if (receiverSession != null)
        {
            decimal receiverBalance = _db.GetMemberBalance(receiver.Id);
            if (_sessionService.UpdateMemberSessionBudget(receiverSession.Session.ComputerId, receiverBalance))
            {
                int receiverSeconds = (int)(DateTime.Now - receiverSession.TrueStart).TotalSeconds;
                SendToPC(receiverSession.Session.ComputerNumber, NetworkMessage.Create(MessageType.TimeUpdate,
                    new { RemainingSeconds = receiverSession.Session.TimeRemainingSeconds, SecondsElapsed = receiverSeconds }));
            }
            await NotifyAdmins(receiverSession.Session.ComputerNumber);
        }

        // Broadcast member update
        await BroadcastMemberUpdateAsync(senderMemberId);
        // Both members are broadcast even when neither had a running session.
        await BroadcastMemberUpdateAsync(receiver.Id);

        await SendTo(client, NetworkMessage.Create(MessageType.TransferBalanceResult,
            new { Success = true, NewBalance = senderNewBalance, Message = $"Transferred {formattedAmount} to {receiver.Username}." }));
    }

    /// <summary>
    /// Requires the admin:lockcomputer permission; without it the handler returns and sends nothing
    /// further.
    /// </summary>
    private async Task Handle_UnlockComputer(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:lockcomputer"))
            return;

        dynamic data = JsonConvert.DeserializeObject(msg.Payload);
        int computerNumber = (int)data.ComputerNumber;

        lock (_computersLock)
        {
            var computer = Find(computerNumber);
            // Only a station that is currently Locked changes status; every other status is left
            // as it was.
            if (computer != null && computer.Status == ComputerStatus.Locked)
            {
                // A disconnected station goes to Offline, not Free, and only Free stations get an
                // IdleSince time.
                computer.Status = computer.IsConnected ? ComputerStatus.Free : ComputerStatus.Offline;
                if (computer.Status == ComputerStatus.Free)
                    computer.IdleSince = DateTime.Now;
            }
        }

        // The unlock message, the OK reply and the admin notification are sent even when no
        // station was found or it was not locked.
        SendToPC(computerNumber, NetworkMessage.Create(MessageType.ComputerUnlocked, new { }));
        await SendOk(admin, $"{ResolveDeviceName(computerNumber)} unlocked");
        await NotifyAdmins(computerNumber);
    }
}
