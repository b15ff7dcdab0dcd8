/*
 * Starts prepaid guest sessions on a batch of devices from one admin request, handling each device
 * number on its own and replying once at the end. For each number it checks the device is free and
 * connected, gets or creates that device's guest member, and skips guests with outstanding debt
 * unless the request bypasses that check. Each started session is recorded, optionally marked
 * paid, applied to the device, announced to the PC, logged and pushed to admins. Debt skips return
 * as a separate warning, and failures plus the start count form the summary.
 */
using System.Net.Sockets;
using Newtonsoft.Json;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Server.Data;
using Rennetor.Shared.Helpers;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleBatchStartPrepaidSession(ConnectedClient admin, NetworkMessage msg)
        {
            // Optional payload fields default here: PlayerCount to 1, PaymentMethodId to null and
            // BypassGuestDebt to false, while ComputerNumbers and Minutes are cast with no null
            // check.
            dynamic r = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            var numbers = ((IEnumerable<dynamic>)r.ComputerNumbers).Select(x => (int)x).ToList();
            int mins = (int)r.Minutes;
            int playerCount = (r.PlayerCount != null) ? (int)r.PlayerCount : 1;
            int? pmId = (r.PaymentMethodId != null) ? (int?)r.PaymentMethodId : null;
            bool bypassGuestDebt = r.BypassGuestDebt != null && (bool)r.BypassGuestDebt;
            var debtItems = new List<object>();
            var failures = new List<string>();
            int started = 0;

            foreach (int number in numbers)
            {
                var (computer, error) = GetFreeConnected(number);
                // A busy or disconnected device adds a "name: error" line to failures and the loop
                // moves on, so one bad device does not stop the rest.
                if (computer == null) { failures.Add(ResolveDeviceName(number) + ": " + error); continue; }

                var profile  = _db.GetPricingProfileForDeviceType((int)computer.DeviceType);
                var guest    = _db.GetOrCreateGuestMember(number, computer.Name);

                if (!bypassGuestDebt)
                {
                    var member = _db.GetMemberWithOutstanding(guest.Id);
                    var outstanding = member?.Outstanding ?? 0;
                    // Devices whose guest owes money are collected for the warning rather than
                    // counted as failures, and no session starts on them.
                    if (outstanding > 0)
                    {
                        debtItems.Add(new {
                            ComputerNumber = number,
                            Outstanding = outstanding
                        });
                        continue;
                    }
                }

                var session  = _sessionService.StartPrepaidSession(
                    computer.Id, computer.Number, mins, computer.RatePerHour,
                    guest.Id, guest.Username, playerCount, profile, (int)computer.DeviceType);

                var startedBy = ResolveEmployeeName(admin.Employee?.Id);
                if (!string.IsNullOrEmpty(startedBy)) _db.SetSessionStartedBy(session.Id, startedBy);

                // Only a positive payment method id counts as paid at start, so 0 or a missing id
                // leaves the session unpaid and takes the plain logging branch below.
                if (pmId.HasValue && pmId.Value > 0)
                    _db.MarkSessionPaidAt(session.Id, session.StartTime, pmId.Value, null, "");

                ApplySession(computer, session);
                await SyncPersonalFilesConfigOnlyAsync(number);
                SendToPC(number, NetworkMessage.Create(MessageType.SessionStarted,
                    new { SessionId = session.Id, Username = "Guest",
                          TimeRemainingSeconds = session.TimeRemainingSeconds,
                          SessionType = "Prepaid", RatePerHour = session.RatePerHour,
                          IsPrepaid = true }));

                if (pmId.HasValue && pmId.Value > 0)
                {
                    var (pay, cat, label) = ResolvePaymentDisplay(pmId.Value);
                    var charged = QuotePrepaidCharge(computer, profile, mins, playerCount);
                    LogFinancialActivity(admin.Employee?.Id, guest.Id, number, admin.IpAddress,
                                     "prepaid_start_paid",
                                     $"{ResolveDeviceName(number)} {mins} min | {MoneyFormatter.Format(charged, LoadCurrency())} via {label}",
                                     charged, pay, true, null, null, LogType.Session, label);
                }
                else
                {
                    // The logged hourly rate adds extra-player cost for each player above
                    // MinPlayers; for example rate 100, MinPlayers 2, 4 players and extra cost 20
                    // gives 100 + 2 * 20 = 140/hr.
                    LogActivity(admin.Employee?.Id, "prepaid_start",
                                $"{ResolveDeviceName(number)} {mins} min @ {MoneyFormatter.Format(computer.RatePerHour + Math.Max(0, playerCount - computer.MinPlayers) * computer.ExtraPlayerCostPerHour, LoadCurrency())}/hr ({playerCount}p)",
                                number, guest.Id, admin.IpAddress, logType: LogType.Session);
                }

                await NotifyAdmins(number);
                await BroadcastMemberUpdateAsync(guest.Id);
                started++;
            }

            if (debtItems.Count > 0)
            {
                 await SendTo(admin, NetworkMessage.Create(MessageType.BatchGuestDebtWarning,
                     new { Items = debtItems }));
             }
             // When every requested device was skipped for debt, the warning alone is the reply
             // and no summary follows.
             if (debtItems.Count > 0 && started == 0 && failures.Count == 0) return;

            var summary = failures.Count == 0
                ? $"Prepaid session started on {started} device(s) ({mins} min)."
                : $"Prepaid: {started} started, {failures.Count} failed.\n" + string.Join("\n", failures);
            // An error goes out only when something failed and nothing started, so a partial
            // success still uses SendOk with the failures listed.
            if (failures.Count > 0 && started == 0) await SendError(admin, summary);
            else await SendOk(admin, summary);
        }
    }
}
