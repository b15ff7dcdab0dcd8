/*
 * Turns each NetworkMessage received from the server into a typed event on AdminService, so
 * subscribers get ready-made objects instead of raw JSON. HandleMessage switches on the message
 * type and decodes the payload in one of three ways: the shared GetPayload<T> helper for models
 * and lists, dynamic deserialization for small ad-hoc objects, and JObject lookups where fields
 * may be absent. A few cases also update state that the rest of the class reads: the current
 * currency, language, calendar and employee, and the pending re-authentication source _reauthTcs.
 * Update manifests are handed to a background task, while the other cases raise their events
 * inline.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Admin.Services
{
    public partial class AdminService
    {
        /// <summary>
        /// Raises one event for most types and has no default branch, so a type with no case is
        /// dropped without effect. Because events are raised with ?.Invoke, argument expressions
        /// written inside the call, including GetPayload, are not evaluated when nobody subscribes.
        /// Cases that parse into a local first, or assign a property, do that work regardless. A
        /// payload whose required field is missing or of the wrong type makes a cast throw out of
        /// this method.
        /// </summary>
        private void HandleMessage(NetworkMessage msg)
        {
            switch (msg.Type)
            {
                case MessageType.ComputerList:
                    // GetPayload<T> results are forwarded as returned, including null, with no
                    // check here; only SettingsList, GameWishList and ClientBookingRequestList
                    // substitute an empty collection.
                    ComputerListReceived?.Invoke(msg.GetPayload<List<Computer>>()); break;
                case MessageType.ComputerStatusChanged:
                    ComputerStatusChanged?.Invoke(msg.GetPayload<Computer>()); break;
                case MessageType.MemberList:
                    MemberListReceived?.Invoke(msg.GetPayload<List<Member>>()); break;
                case MessageType.MemberData:
                    MemberUpdated?.Invoke(msg.GetPayload<Member>()); break;
                case MessageType.MemberAddedFull:
                    MemberAddedFull?.Invoke(msg.GetPayload<Member>()); break;
                case MessageType.MemberDeleted:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // MemberId is read through dynamic, so the payload need only be an object
                      // with that field; the int cast throws if it is absent.
                      MemberDeleted?.Invoke((int)p.MemberId); break; }
                case MessageType.MemberNoteList:
                    MemberNoteListReceived?.Invoke(msg.GetPayload<List<MemberNote>>()); break;
                case MessageType.RateList:
                    RateListReceived?.Invoke(msg.GetPayload<List<Rate>>()); break;
                case MessageType.ProductList:
                    ProductListReceived?.Invoke(msg.GetPayload<List<Product>>()); break;
                case MessageType.ProductStockUpdate:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // The event carries just the product id and the new stock count, not a
                      // Product object.
                      ProductStockUpdated?.Invoke((int)p.ProductId, (int)p.NewStock); break; }
                case MessageType.ProductGroupList:
                    ProductGroupListReceived?.Invoke(msg.GetPayload<List<ProductGroup>>()); break;
                case MessageType.StockReportHistory:
                    StockReportHistoryReceived?.Invoke(msg.GetPayload<List<StockReportEntry>>()); break;
                case MessageType.StockReportSubmitResult:
                    StockReportSubmitResultReceived?.Invoke(msg.GetPayload<List<StockReportEntry>>()); break;
                case MessageType.SessionProductList:
                    SessionProductListReceived?.Invoke(msg.GetPayload<List<SessionProduct>>()); break;
                case MessageType.ProductRequestList:
                    ProductRequestListReceived?.Invoke(msg.GetPayload<List<ProductRequest>>()); break;
                case MessageType.ProductRequestNotify:
                    ProductRequestArrived?.Invoke(msg.GetPayload<ProductRequest>()); break;
                case MessageType.BookingList:
                    BookingListReceived?.Invoke(msg.GetPayload<List<Booking>>()); break;
                case MessageType.BookingLogList:
                    BookingLogListReceived?.Invoke(msg.GetPayload<List<BookingLogEntry>>()); break;
                case MessageType.BookingReminder:
                    BookingReminderReceived?.Invoke(msg.GetPayload<Booking>()); break;
                case MessageType.EmployeeList:
                    EmployeeListReceived?.Invoke(msg.GetPayload<List<Employee>>()); break;
                case MessageType.UserGroupList:
                    UserGroupListReceived?.Invoke(msg.GetPayload<List<UserGroup>>()); break;
                case MessageType.AppCategoryList:
                    AppCategoryListReceived?.Invoke(msg.GetPayload<List<AppCategory>>()); break;
                case MessageType.AppList: // the server's reply to GetApps
                case MessageType.ClientAppList:
                    // Both AppList and ClientAppList reach this one event, so subscribers cannot
                    // tell which message produced the list.
                    ClientAppListReceived?.Invoke(msg.GetPayload<List<ClientApp>>()); break;
                case MessageType.TrafficStats:
                    TrafficStatsReceived?.Invoke(msg.GetPayload<List<TrafficSnapshot>>()); break;
                case MessageType.UnpaidSessionList:
                    UnpaidSessionListReceived?.Invoke(msg.GetPayload<List<Session>>()); break;
                case MessageType.ActivityLogList:
                    ActivityLogListReceived?.Invoke(msg.GetPayload<List<ActivityLog>>()); break;
                case MessageType.ActivityLogRangeList:
                    // Same ActivityLog list type as ActivityLogList, but raised on a separate
                    // event, so a range result does not reach the handlers of the plain list.
                    ActivityLogRangeReceived?.Invoke(msg.GetPayload<List<ActivityLog>>()); break;
                case MessageType.MemberSessionList:
                    MemberSessionListReceived?.Invoke(msg.GetPayload<List<Session>>()); break;
                case MessageType.MemberLogList:
                    MemberLogListReceived?.Invoke(msg.GetPayload<List<ActivityLog>>()); break;
                case MessageType.FinancialReportData:
                    FinancialReportDataReceived?.Invoke(msg.GetPayload<FinancialReportPayload>()); break;
                case MessageType.FinancialAdjustmentsList:
                    // Reuses FinancialReportPayload, the same type as the report data above, but
                    // reaches a different event.
                    FinancialAdjustmentsReceived?.Invoke(msg.GetPayload<FinancialReportPayload>()); break;
                case MessageType.PaymentMethodList:
                    PaymentMethodListReceived?.Invoke(msg.GetPayload<List<PaymentMethod>>()); break;
                case MessageType.SettingsList:
                    SettingsListReceived?.Invoke(msg.GetPayload<Dictionary<string, string>>() ?? new Dictionary<string, string>()); break;
                case MessageType.CurrencyUpdate:
                    // The property is assigned before the event fires, and even with no
                    // subscribers, so later reads of CurrentCurrencyCode see the new code; a null
                    // payload falls back to "IRT".
                    CurrentCurrencyCode = msg.GetPayload<string>() ?? "IRT";
                    CurrencyReceived?.Invoke(CurrentCurrencyCode); break;
                case MessageType.LanguageUpdate:
                    // Same pattern as currency: stored first, with null becoming "en".
                    CurrentLanguageCode = msg.GetPayload<string>() ?? "en";
                    LanguageReceived?.Invoke(CurrentLanguageCode); break;
                case MessageType.CalendarUpdate:
                    CurrentCalendarSystem = msg.GetPayload<string>() ?? "Christian";
                    // CalendarHelper.SetCurrent runs before CalendarSystemReceived, so handlers
                    // run after the shared calendar setting has switched; a null payload selects
                    // "Christian".
                    CalendarHelper.SetCurrent(CurrentCalendarSystem);
                    CalendarSystemReceived?.Invoke(CurrentCalendarSystem); break;
                case MessageType.PricingProfileList:
                    PricingProfileListReceived?.Invoke(msg.GetPayload<List<PricingProfile>>()); break;
                case MessageType.DailyCapRuleList:
                    DailyCapRuleListReceived?.Invoke(msg.GetPayload<List<DailyCapRule>>()); break;
                case MessageType.TimeCreditList:
                    TimeCreditListReceived?.Invoke(msg.GetPayload<List<MemberTimeCredit>>()); break;
                case MessageType.TimeCreditPresetList:
                    TimeCreditPresetListReceived?.Invoke(msg.GetPayload<List<TimeCreditPreset>>()); break;
                case MessageType.UserSessionData:
                    UserSessionReceived?.Invoke(msg.GetPayload<UserSession>()); break;
                case MessageType.OfferPackageList:
                    OfferPackageListReceived?.Invoke(msg.GetPayload<List<OfferPackage>>()); break;
                case MessageType.MemberOfferList:
                    MemberOfferListReceived?.Invoke(msg.GetPayload<List<MemberOffer>>()); break;
                case MessageType.GiftRequestList:
                    GiftRequestListReceived?.Invoke(msg.GetPayload<List<GiftRequest>>()); break;
                case MessageType.GiftRequestNotify:
                    GiftRequestNotify?.Invoke(msg.GetPayload<GiftRequest>()); break;
                case MessageType.HelpRequestAlert:
                    { var o = Newtonsoft.Json.Linq.JObject.Parse(msg.Payload);
                      // JObject indexing returns null for a missing key. A missing ComputerNumber
                      // makes the int cast throw, while an absent MemberName or Message reaches
                      // the handler as null; the ! operators only silence compiler warnings.
                      HelpRequestReceived?.Invoke((int)o["ComputerNumber"]!, (string?)o["MemberName"]!, (string?)o["Message"]); break; }
                case MessageType.MessageReply:
                    { var a = Newtonsoft.Json.Linq.JObject.Parse(msg.Payload);
                      // Same shape as the help alert, with ReplyText in place of Message.
                      MessageReplyReceived?.Invoke((int)a["ComputerNumber"]!, (string?)a["MemberName"]!, (string?)a["ReplyText"]!); break; }
                case MessageType.GameWishAlert:
                    GameWishReceived?.Invoke(msg.GetPayload<Rennetor.Shared.Models.GameWishInfo>()); break;
                case MessageType.GameWishList:
                    GameWishListReceived?.Invoke(msg.GetPayload<List<Rennetor.Shared.Models.GameWishInfo>>() ?? new()); break;
                case MessageType.ClientBookingRequest:
                    ClientBookingRequestReceived?.Invoke(msg.GetPayload<Rennetor.Shared.Models.ClientBookingRequestInfo>()); break;
                case MessageType.ClientBookingRequestList:
                    ClientBookingRequestListReceived?.Invoke(msg.GetPayload<List<Rennetor.Shared.Models.ClientBookingRequestInfo>>() ?? new()); break;
                case MessageType.OfferAnalyticsData:
                    OfferAnalyticsReceived?.Invoke(msg.GetPayload<OfferAnalyticsSummary>()); break;
                case MessageType.LeaderboardData:
                    LeaderboardReportReceived?.Invoke(msg.GetPayload<LeaderboardPayload>()); break;
                case MessageType.FileTransferSessionReady:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload); FileTransferSessionReadyReceived?.Invoke((int)p.ComputerNumber); }
                    break;
                case MessageType.UpdateManifest:
                    // The manifest is handled on a thread-pool task whose result is discarded, so
                    // HandleMessage returns at once and any exception from HandleUpdateResult is
                    // not seen here.
                    _ = Task.Run(async () => await HandleUpdateResult(msg));
                    break;
                case MessageType.UpdateFileChunk:
                    // Unlike the manifest, each chunk is handled before HandleMessage returns.
                    HandleUpdateFileChunk(msg);
                    break;
                case MessageType.UpdateFileResponse:
                case MessageType.SliceResponse:
                case MessageType.LogFilesResponse:
                case MessageType.ExportInstallerResult:
                case MessageType.BuildAndUploadInstallerResult:
                case MessageType.CheckForUpdatesResult:
                    // These six reply types raise nothing here; listing them has the same effect
                    // as leaving them out, since unmatched types are also ignored.
                    break;
                case MessageType.ProcessListData:
                    { var n = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // Processes is a nested JSON token; ToString re-serializes it so the typed
                      // deserializer can turn it into a list of strings.
                      ProcessListReceived?.Invoke((int)n.ComputerNumber, JsonConvert.DeserializeObject<List<string>>(n.Processes.ToString())); break; }
                case MessageType.VerifyInstallationsResult:
                    { var q = JsonConvert.DeserializeObject<dynamic>(msg.Payload); VerifyInstallationsResultReceived?.Invoke((int)q.ComputerNumber, JsonConvert.DeserializeObject<Dictionary<string, bool>>(q.Results.ToString())); }
                    break;
                case MessageType.CommandResult:
                    { var n = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // A missing Message becomes an empty string. Success must be present for the
                      // bool cast, while Command passes through as null if absent.
                      CommandResultReceived?.Invoke((int)n.ComputerNumber, (string)n.Command, (bool)n.Success, n.Message == null ? "" : (string)n.Message); break; }
                case MessageType.ScreenshotData:
                    { var f = JsonConvert.DeserializeObject<dynamic>(msg.Payload); ScreenshotReceived?.Invoke((int)f.ComputerNumber, (string)f.ImageBase64); break; }
                case MessageType.SessionEndedNotify:
                    { var g = JsonConvert.DeserializeObject<JObject>(msg.Payload);
                      // The whole JObject is handed over and subscribers read the fields
                      // themselves; a payload of JSON null deserializes to null and raises
                      // nothing.
                      if (g != null) SessionEndedNotifyReceived?.Invoke(g); break; }
                case MessageType.DismissedDebtorList:
                    DismissedDebtorListReceived?.Invoke(msg.GetPayload<List<int>>()); break;
                case MessageType.GuestIdentitySwapped:
                    { var ids = msg.GetPayload<JObject>();
                      // The ?. chain yields null for a null payload or a missing key. The event
                      // fires only when both ids are found, so a notice lacking either one is
                      // dropped instead of throwing.
                      var idA = ids?["MemberIdA"]?.ToObject<int>(); var idB = ids?["MemberIdB"]?.ToObject<int>();
                      if (idA.HasValue && idB.HasValue) GuestIdentitySwapped?.Invoke(idA.Value, idB.Value); break; }
                case MessageType.FinancialSummary:
                    // The summary is forwarded as an untyped object, leaving its shape to the
                    // subscriber.
                    FinancialSummaryReceived?.Invoke(msg.GetPayload<object>()); break;
                case MessageType.EmployeeProfile:
                    // CurrentEmployee is replaced before the event fires and is kept even with no
                    // subscribers.
                    CurrentEmployee = msg.GetPayload<Employee>();
                    EmployeeProfileReceived?.Invoke(CurrentEmployee); break;
                case MessageType.AdminReAuthResponse:
                    { dynamic rr = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // If Success is missing, the cast throws here before _reauthTcs is touched,
                      // so this reply leaves the pending request uncompleted.
                      bool ok = (bool)rr.Success;
                      if (!ok) Error?.Invoke((string)rr.Message);
                      // The pending re-auth source is cleared before it is completed, so a second
                      // AdminReAuthResponse finds null and does nothing. A reply that arrives
                      // with no pending request is also ignored. The Error event fires first, so
                      // its handlers run before the awaiting code resumes.
                      var tcs = _reauthTcs; _reauthTcs = null; tcs?.SetResult(ok);
                    }
                    break;
                case MessageType.Success:
                    {
                        string text = (string)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Message;
                        // MuteSuccessToasts silences only the toast event; the member-added check
                        // below still runs.
                        if (!MuteSuccessToasts) SuccessMessage?.Invoke(text);
                        if (text.StartsWith("Member '") && text.Contains("' added"))
                        {
                            // For "Member 'X1' added", end is 10 and the prefix "Member '" is 8
                            // characters long, so Substring(8, 2) gives "X1". An empty name makes
                            // end equal 8, which fails the check and raises nothing.
                            var end = text.IndexOf("' added"); var prefixLen = 8;
                            if (end > prefixLen) MemberAdded?.Invoke(text.Substring(prefixLen, end - prefixLen));
                        }
                        break;
                    }
                case MessageType.Error:
                    // Server errors go to ErrorMessage, a different event from Error, which the
                    // re-auth case above raises for a failed re-authentication.
                    ErrorMessage?.Invoke((string)JsonConvert.DeserializeObject<dynamic>(msg.Payload).Message); break;
                case MessageType.SafeShutdown:
                    { var a = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      SafeShutdownReceived?.Invoke((int)a.ComputerNumber); break; }
                case MessageType.ScreenFrame:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // The logged length falls back to 0 when Base64 is missing, yet the string
                        // cast below still passes null to the handler in that case.
                        ConnLog($"[ScreenShare] ScreenFrame received, base64 len={((string?)p.Base64)?.Length ?? 0}");
                        ScreenFrameReceived?.Invoke((string)p.Base64);
                        break;
                    }
                case MessageType.ScreenSharePort:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // The log line performs the same casts as the event below, so a missing
                        // Port or ComputerNumber throws before anything is logged.
                        ConnLog($"[ScreenShare] ScreenSharePort received: ip={(string)p.ClientIp} port={(int)p.Port} pc={(int)p.ComputerNumber}");
                        ScreenSharePortReceived?.Invoke((string)p.ClientIp, (int)p.Port, (int)p.ComputerNumber);
                        break;
                    }
                case MessageType.RemoteClipboardResult:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // A missing or null Text becomes an empty string.
                      RemoteClipboardReceived?.Invoke((string?)p.Text ?? ""); break; }
                case MessageType.VoiceChatPort:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // Same payload shape as ScreenSharePort, without logging.
                      VoiceChatPortReceived?.Invoke((string)p.ClientIp, (int)p.Port, (int)p.ComputerNumber); break; }
                case MessageType.VoiceFrameToAdmin:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // Data is passed on as the string received; no decoding happens here.
                      VoiceFrameReceived?.Invoke((string)p.Data); break; }
                case MessageType.StopVoiceChat:
                    // StopVoiceChat carries nothing that the code reads; only the type matters.
                    VoiceStopped?.Invoke(); break;
                case MessageType.FileTransferPort:
                    { var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                      // A missing SessionToken becomes an empty string.
                      FileTransferPortReceived?.Invoke((string)p.ClientIp, (int)p.Port, (int)p.ComputerNumber, p.SessionToken == null ? "" : (string)p.SessionToken); break; }
                case MessageType.FileTransferResponse:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // Only RequestId, Op and Payload are copied into the envelope, and
                        // ComputerNumber travels as the separate first argument. Payload here is
                        // the inner field of the parsed message, not msg.Payload.
                        FileTransferResponseReceived?.Invoke((int)p.ComputerNumber, new FileTransferEnvelope
                        {
                            RequestId = (string)p.RequestId,
                            Op = (string)p.Op,
                            Payload = (string)p.Payload
                        });
                        break;
                    }
                case MessageType.GuestDebtWarning:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        int cn = (int)p.ComputerNumber;
                        // Outstanding must be present; the decimal cast throws when the field is
                        // absent.
                        decimal debt = (decimal)p.Outstanding;
                        // An absent or null LastSessionId is passed on as null rather than 0.
                        int? resumableId = p.LastSessionId != null ? (int?)p.LastSessionId : null;
                        GuestDebtWarning?.Invoke(cn, debt, resumableId);
                        break;
                    }
                case MessageType.BatchGuestDebtWarning:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // The tuple names cn and d hold each item's computer number and its
                        // outstanding amount.
                        var items = new List<(int cn, decimal d)>();
                        // Each item must carry ComputerNumber and Outstanding. A missing one
                        // makes the cast throw, and then no batch event is raised at all.
                        foreach (var x in p.Items)
                            items.Add(((int)x["ComputerNumber"], (decimal)x["Outstanding"]));
                        // An empty Items array still raises the event with an empty list, while a
                        // missing Items makes the foreach throw before any event.
                        BatchGuestDebtWarning?.Invoke(items);
                        break;
                    }
                case MessageType.AdminForceDisconnected:
                    {
                        var p = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // Message is optional: when it is absent, the fixed takeover text is
                        // passed instead.
                        string why = p.Message != null ? (string)p.Message : "Another login took over this session.";
                        ForceDisconnectedReceived?.Invoke(why);
                        break;
                    }
            }
        }
    }
}
