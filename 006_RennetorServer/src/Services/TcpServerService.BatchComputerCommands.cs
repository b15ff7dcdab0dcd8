/*
 * Applies one admin action to a list of computer numbers in a single request. The handler reads a
 * JSON payload, picks a permission from the action and, for messages, from the text prefix, then
 * handles each number in turn. Computer state changes are made under _computersLock, while the
 * reserved and out-of-order flags are also saved through _db outside that lock. After each number,
 * a message goes to that PC and the admins are notified. Failures are collected per device, bulk
 * messages are written to the activity log, and the admin gets one summary reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using DateTime = System.DateTime;
using Path = System.IO.Path;
using Buffer = System.Buffer;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ---- Dispatch / Bulk helpers ----

        private async Task HandleSetComputerNumbersAsync(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic payload = Newtonsoft.Json.JsonConvert.DeserializeObject(msg.Payload);
            // ComputerNumbers must be a JSON array whose elements cast to int. Duplicates are
            // kept, so a number listed twice is handled twice and counted twice.
            List<int> numbers = ((Newtonsoft.Json.Linq.JArray)payload.ComputerNumbers).Select(x => (int)x).ToList();
            string action = (string)payload.Action;
            string messageText = payload.Text != null ? (string)payload.Text : "";

            string? requiredPerm = null;
            if (action == "Lock" || action == "Unlock") requiredPerm = "admin:lockcomputer";
            else if (action == "Reserve" || action == "Unreserve") requiredPerm = "admin:reservecomputer";
            else if (action == "MarkOutOfOrder" || action == "CancelOutOfOrder") requiredPerm = "admin:markoutoforder";
            else if (action == "SendMessage")
            {
                // The VOLUME and WARN prefixes are tested before the general __CMD__ test. Texts
                // with any other __CMD__ prefix leave requiredPerm null.
                if (messageText.StartsWith("__CMD__VOLUME::")) requiredPerm = "admin:setvolume";
                else if (messageText.StartsWith("__CMD__WARN::")) requiredPerm = "admin:sendmessage";
                else if (!messageText.StartsWith("__CMD__")) requiredPerm = "admin:sendmessage";
            }

            // Shutdown, Restart, EnterAdminMode, Wol and StopSession never set requiredPerm, so no
            // permission check is made for them here.
            if (requiredPerm != null && !await CheckAdminPermission(admin, requiredPerm)) return;

            List<string> failures = new List<string>();
            // Numbers are handled one after another, and each awaits its own notification before
            // the next number starts.
            foreach (int number in numbers)
            {
                switch (action)
                {
                    case "Lock":
                        lock (_computersLock) { var c = Find(number); if (c != null) c.Status = ComputerStatus.Locked; }
                        // The lock message is sent even when Find returned null, and no failure is
                        // recorded, so an unknown number still counts as a success.
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerLocked, new LockComputerMessage("locked")));
                        break;
                    case "Reserve":
                        Computer? rc;
                        lock (_computersLock) { rc = Find(number); if (rc != null) rc.IsReserved = true; }
                        // The Id is read inside the lock, but the database write happens after the
                        // lock is released.
                        if (rc != null) _db.SetComputerReserved(rc.Id, true);
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerLocked, new LockComputerMessage("reserved")));
                        break;
                    case "MarkOutOfOrder":
                        Computer? oc;
                        // Marking out of order also sets the status to Locked, which is what lets
                        // CancelOutOfOrder reopen the computer later.
                        lock (_computersLock) { oc = Find(number); if (oc != null) { oc.Status = ComputerStatus.Locked; oc.IsOutOfOrder = true; } }
                        if (oc != null) _db.SetComputerOutOfOrder(oc.Id, true);
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerLocked, new LockComputerMessage("outoforder")));
                        break;
                    case "Unlock":
                        // Only a Locked computer changes state. It becomes Free if it is connected
                        // and Offline if not, and IdleSince is reset only when it becomes Free.
                        lock (_computersLock) { var c = Find(number); if (c != null && c.Status == ComputerStatus.Locked) { c.Status = c.IsConnected ? ComputerStatus.Free : ComputerStatus.Offline; if (c.Status == ComputerStatus.Free) c.IdleSince = DateTime.Now; } }
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerUnlocked, new UnlockComputerMessage()));
                        break;
                    case "Unreserve":
                        Computer? urc;
                        // A Free computer has its idle timer restarted once the reservation is
                        // cleared.
                        lock (_computersLock) { urc = Find(number); if (urc != null) { urc.IsReserved = false; if (urc.Status == ComputerStatus.Free) urc.IdleSince = DateTime.Now; } }
                        if (urc != null) _db.SetComputerReserved(urc.Id, false);
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerUnlocked, new UnlockComputerMessage()));
                        break;
                    case "CancelOutOfOrder":
                        Computer? cc;
                        // The out-of-order flag is cleared first. A Locked computer is then
                        // reopened with the same Free or Offline rule that Unlock uses.
                        lock (_computersLock) { cc = Find(number); if (cc != null) { cc.IsOutOfOrder = false; if (cc.Status == ComputerStatus.Locked) { cc.Status = cc.IsConnected ? ComputerStatus.Free : ComputerStatus.Offline; if (cc.Status == ComputerStatus.Free) cc.IdleSince = DateTime.Now; } } }
                        if (cc != null) _db.SetComputerOutOfOrder(cc.Id, false);
                        SendToPC(number, NetworkMessage.Create(MessageType.ComputerUnlocked, new UnlockComputerMessage()));
                        break;
                    case "SendMessage":
                        SendToPC(number, NetworkMessage.Create(MessageType.MessageReceived, new AdminMessage(messageText)));
                        break;
                    case "Shutdown":
                        // Shutdown, Restart and EnterAdminMode travel as AdminMessage text with a
                        // fixed __CMD__ marker under MessageReceived, the same message type used
                        // for plain admin messages.
                        SendToPC(number, NetworkMessage.Create(MessageType.MessageReceived, new AdminMessage("__CMD__SHUTDOWN")));
                        break;
                    case "Restart":
                        SendToPC(number, NetworkMessage.Create(MessageType.MessageReceived, new AdminMessage("__CMD__RESTART")));
                        break;
                    case "EnterAdminMode":
                        SendToPC(number, NetworkMessage.Create(MessageType.MessageReceived, new AdminMessage("__CMD__ENTERADMIN")));
                        break;
                    case "Wol":
                        Computer? target;
                        lock (_computersLock) { target = Find(number); }
                        // Only Wol and StopSession record failures. Every other action counts each
                        // number as a success.
                        if (target == null) { failures.Add(ResolveDeviceName(number) + ": not found"); break; }
                        if (string.IsNullOrEmpty(target.MacAddress)) { failures.Add(ResolveDeviceName(number) + ": no MAC address stored. Connect the device at least once to cache its MAC."); break; }
                        SendWakeOnLan(target.MacAddress);
                        break;
                    case "StopSession":
                        // A null result from StopSessionCore is counted as a failure for that
                        // device.
                        if (await StopSessionCore(admin, number) == null) failures.Add(ResolveDeviceName(number) + ": no active session");
                        break;
                }
                // Admins are notified for every number, including numbers that failed.
                await NotifyAdmins(number);
            }

            // Example: Wol on 5 numbers where 2 have no stored MAC gives a successCount of 3.
            int successCount = numbers.Count - failures.Count;

            // When bulk-sending a message, log it on the server's own audit trail
            if (action == "SendMessage" && successCount > 0)
            {
                // Every requested number is listed here, because SendMessage never records a
                // failure.
                string target = string.Join(", ", numbers.Select(ResolveDeviceName));
                if (messageText.StartsWith("__CMD__WARN::"))
                {
                    // The prefix is cut off with a range, so "__CMD__WARN::Close now" logs "Close
                    // now".
                    string warnText = messageText["__CMD__WARN::".Length..];
                    // Only the first requested number is stored as ComputerNumber; the full list
                    // appears in Details.
                    _db.AddLog(new ActivityLog { EmployeeId = admin.Employee?.Id, EmployeeName = ResolveEmployeeName(admin.Employee?.Id), ComputerNumber = numbers.FirstOrDefault(), IpAddress = admin.IpAddress, LogType = LogType.System, Action = "admin_warning_sent", Details = $"To: [{target}] {warnText}", IsFinancial = false, Cost = 0m });
                }
                else if (!messageText.StartsWith("__CMD__"))
                {
                    _db.AddLog(new ActivityLog { EmployeeId = admin.Employee?.Id, EmployeeName = ResolveEmployeeName(admin.Employee?.Id), ComputerNumber = numbers.FirstOrDefault(), IpAddress = admin.IpAddress, LogType = LogType.System, Action = "admin_message_sent", Details = $"To: [{target}] {messageText}", IsFinancial = false, Cost = 0m });
                }
            }

            string response;
            // Any failure takes priority over the action-specific wording. Example: "'Wol': 3
            // succeeded, 2 failed." followed by one line per failed device.
            if (failures.Count > 0) response = $"'{action}': {successCount} succeeded, {failures.Count} failed.\n" + string.Join("\n", failures);
            else if (action == "SendMessage" && messageText.StartsWith("__CMD__VOLUME::")) response = $"Volume adjusted on {successCount} device(s).";
            else if (action == "SendMessage" && messageText.StartsWith("__CMD__WARN::")) response = $"Warning sent to {successCount} device(s).";
            else if (action == "SendMessage" && !messageText.StartsWith("__CMD__")) response = $"Message ({messageText}) sent to {successCount} device(s).";
            else response = action switch { "Shutdown" => $"Shutdown sent to {successCount} device(s).", "Restart" => $"Restart sent to {successCount} device(s).", "EnterAdminMode" => $"Admin mode enabled on {successCount} device(s).", "Wol" => $"Wake-on-LAN sent to {successCount} device(s).", "StopSession" => $"Session stopped on {successCount} device(s).", _ => $"'{action}' applied to {successCount} device(s).", };

            // An error is sent only when every number failed. An empty list has no failures, so it
            // gets SendOk with a count of 0.
            if (failures.Count > 0 && failures.Count == numbers.Count)
                await SendError(admin, response);
            else
                await SendOk(admin, response);
        }
    }
}
