/*
 * Routes each message arriving from a connected client to the code that handles its type, after an
 * authentication gate. The method first checks whether the type belongs to a fixed set of
 * employee-only types. For those, a connection with no Employee gets an error reply, and
 * CheckPrivatePaymentMethod may still stop the message. Surviving messages go through a switch on
 * msg.Type. Most cases await a handler with the client and the message, a few call one
 * synchronously, and several read-only queries are answered inline from _db. Admin refresh notices
 * are forwarded to every connection in _adminClients, which is read under _adminLock.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;
using Rennetor.Shared.Models;


using System.IO;
namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        /// <summary>
        /// Completes only after the selected handler's awaited work completes. No try/catch appears
        /// here, so exceptions from handlers, from SendTo or from the inline payload parsing leave
        /// this method unhandled. Both arguments are dereferenced at once: msg.Type in the gate
        /// below and client.Employee in the check after it.
        /// </summary>
        private async Task ProcessMessage(ConnectedClient client, NetworkMessage msg)
        {
            // needsAuth is true exactly for the listed types. They cover admin operations on
            // computers, sessions, members, products, bookings, staff, settings, finances, offers,
            // news, remote-control requests and expenses. The list is kept apart from the switch,
            // so a new case reaches its handler from any connection unless its type is also added
            // here. Switch cases outside the list include ClientConnect, LoginRequest,
            // GetProducts, GetMemberOffers, SubmitGiftRequest and GetLeaderboard.
            var needsAuth = msg.Type is MessageType.GetComputerList or MessageType.GetMemberList
                or MessageType.GetMember or MessageType.GetOrCreateGuestMember
                or MessageType.StartPrepaidSession or MessageType.StartPostpaidSession
                or MessageType.AdminLoginUser or MessageType.StopSession
                or MessageType.MoveSession or MessageType.ChangePlayerCount
                or MessageType.ResolveTimeCredit or MessageType.ResumeSession
                or MessageType.LockComputer or MessageType.UnlockComputer
                or MessageType.ReserveComputer or MessageType.UnreserveComputer
                or MessageType.MarkOutOfOrder or MessageType.UnmarkOutOfOrder
                or MessageType.BatchComputerCommand or MessageType.BatchStartPrepaidSession
                or MessageType.BatchStartPostpaidSession
                or MessageType.AddMember or MessageType.UpdateMember or MessageType.DeleteMember
                or MessageType.AddBalance or MessageType.WithdrawBalance
                or MessageType.SetMemberLocked or MessageType.ResetMemberPassword
                or MessageType.SetMemberNeedsProfileUpdate or MessageType.SetMemberUserGroup
                or MessageType.AddMemberNote or MessageType.GetMemberNotes
                or MessageType.ClearMemberNotes
                or MessageType.SendMessage or MessageType.GetRates
                or MessageType.AddProduct or MessageType.UpdateProduct or MessageType.DeleteProduct
                or MessageType.AdjustProductStock or MessageType.SubmitStockReport
                or MessageType.AddProductToSession or MessageType.GetSessionProducts
                or MessageType.GetProductGroups or MessageType.AddProductGroup
                or MessageType.UpdateProductGroup or MessageType.DeleteProductGroup
                or MessageType.AcceptProductRequest or MessageType.DeclineProductRequest
                or MessageType.GetProductRequests
                or MessageType.GetBookings or MessageType.AddBooking or MessageType.EditBooking
                or MessageType.CancelBooking or MessageType.ReleaseBooking
                or MessageType.DeleteBooking or MessageType.GetBookingLogs
                or MessageType.GetEmployees or MessageType.AddEmployee or MessageType.UpdateEmployee
                or MessageType.GetUserGroups or MessageType.AddUserGroup
                or MessageType.UpdateUserGroup or MessageType.DeleteUserGroup
                or MessageType.GetAppCategories or MessageType.AddAppCategory
                or MessageType.UpdateAppCategory or MessageType.DeleteAppCategory
                or MessageType.GetApps or MessageType.AddApp
                or MessageType.UpdateApp or MessageType.DeleteApp
                or MessageType.GetTrafficStats or MessageType.GetActivityLogs
                or MessageType.GetFinancialSummary or MessageType.GetSettings or MessageType.UpdateSetting
                or MessageType.GetUnpaidSessions
                or MessageType.MarkSessionPaid or MessageType.MarkSessionUnpaid
                or MessageType.VoidSession or MessageType.TransferDebtToMember
                or MessageType.SetMemberMaxDebt or MessageType.ChangeUsername
                or MessageType.GetMemberSessions or MessageType.GetMemberLogs
                or MessageType.GetPaymentMethods
                or MessageType.GetActivityLogsSince or MessageType.GetTrafficStatsSince
                or MessageType.StartPrepaidPaid or MessageType.GetUserSession
                or MessageType.MarkProductPaid or MessageType.VoidProduct
                or MessageType.GetFinancialReport
                or MessageType.GetOfferPackages or MessageType.AddOfferPackage
                or MessageType.UpdateOfferPackage or MessageType.DeleteOfferPackage
                or MessageType.AssignOfferToMember or MessageType.VoidMemberOffer
                or MessageType.MarkOfferPaid or MessageType.GetGiftRequests
                or MessageType.ApproveGiftRequest or MessageType.RejectGiftRequest
                or MessageType.GetOfferAnalytics
                or MessageType.GetStockReportHistory
                or MessageType.AddProductChargeToMember or MessageType.AddGuestSaleCart
                or MessageType.GetEmployeeGroups or MessageType.AddEmployeeGroup
                or MessageType.UpdateEmployeeGroup or MessageType.DeleteEmployeeGroup
                or MessageType.AssignEmployeeGroup
                or MessageType.RequestScreenShare or MessageType.StopScreenShare
                or MessageType.RemoteInput
                or MessageType.RequestVoiceChat or MessageType.StopVoiceChat
                or MessageType.RequestFileTransferSession or MessageType.StopFileTransferSession
                or MessageType.FileTransferRequest
                or MessageType.GetSecurityProfiles or MessageType.SaveSecurityProfile
                or MessageType.DeleteSecurityProfile
                or MessageType.GetPricingProfiles or MessageType.SavePricingProfile
                or MessageType.DeletePricingProfile
                or MessageType.GetDailyCapRules or MessageType.SaveDailyCapRule
                or MessageType.DeleteDailyCapRule
                or MessageType.RefreshUserSession or MessageType.HideSession
                or MessageType.BatchAddTimeCredit
                or MessageType.GetNewsList or MessageType.AddNews
                or MessageType.UpdateNews or MessageType.DeleteNews
                or MessageType.AddTimeCredit or MessageType.MarkTimeCreditPaid
                or MessageType.VoidTimeCredit or MessageType.GetTimeCredits
                or MessageType.GetTimeCreditPresets or MessageType.SaveTimeCreditPresets
                or MessageType.DismissDebtor or MessageType.GetDismissedDebtors
                or MessageType.TransferGuestDebtToMember
                or MessageType.GetGameWishes or MessageType.DismissGameWish
                or MessageType.AdminSetLeaderboardOptOut
                or MessageType.ClientBookingDecision or MessageType.GetClientBookingRequests
                or MessageType.GetActivityLogsInRange
                or MessageType.BatchSetMemberLocked
                or MessageType.GetFinancialAdjustments or MessageType.UpdateFinancialDate
                or MessageType.VoidBalanceTransaction or MessageType.SettleGuestOnPayAll
                or MessageType.AdjustMemberBalance or MessageType.SetLogoutDisallowed
                or MessageType.GetExpenses or MessageType.AddExpense
                or MessageType.UpdateExpense or MessageType.VoidExpense
                or MessageType.DuplicateRecurringExpenses
                or MessageType.GetExpenseCategories or MessageType.AddExpenseCategory
                or MessageType.UpdateExpenseCategory or MessageType.DeleteExpenseCategory;

            // A null Employee is the only authentication test applied here. The type check comes
            // first, so messages outside the list never consult Employee. Example: a GetMemberList
            // from a connection with no Employee gets the error reply, and the switch is never
            // reached.
            if (needsAuth && client.Employee == null)
            {
                // The error goes back on the same connection, and the return drops the message; it
                // is not kept for processing after a later login.
                await SendError(client, "Not authenticated");
                return;
            }

            // This runs only once the Employee check has passed, so for listed types Employee is
            // non-null when CheckPrivatePaymentMethod sees the whole message. A false result ends
            // processing, and this method itself sends no reply in that case.
            if (needsAuth && !await CheckPrivatePaymentMethod(client, msg))
            {
                return;
            }

            // There is no default case, so a type without a matching label below is ignored and
            // nothing is sent back. Most handlers take (client, msg), but some take the message
            // first, some take an extra bool or status, and some take only the client.
            switch (msg.Type)
            {
                case MessageType.ClientConnect:
                    // HandleClientLoopAsync is awaited like the other handlers, so ProcessMessage
                    // does not complete until its task does.
                    await HandleClientLoopAsync(client, msg);
                    break;
                // Login, logout and first-login setup are outside the needsAuth list, so they
                // reach their handlers even while client.Employee is null. HandleLogout is given
                // only the connection, so the logout payload is not consulted here.
                case MessageType.LoginRequest:
                    await HandleLoginRequest(client, msg);
                    break;
                case MessageType.LogoutRequest:
                    await HandleLogout(client);
                    break;
                case MessageType.FirstLoginSetup:
                    await HandleFirstLoginSetup(client, msg);
                    break;
                // Four reply types share one handler: screenshot data, process lists, command
                // results and installation-check results all go unchanged to HandleScreenshotData.
                // If it needs to treat them differently, it has to tell them apart by msg.Type.
                case MessageType.ScreenshotData:
                case MessageType.ProcessListData:
                case MessageType.CommandResult:
                case MessageType.VerifyInstallationsResult:
                    await HandleScreenshotData(client, msg);
                    break;
                case MessageType.RequestProduct:
                    await HandleProductRequest(client, msg);
                    break;
                case MessageType.RequestBackgroundVideo:
                    await HandleRequestBackgroundVideo(client, msg);
                    break;
                case MessageType.RequestBackgroundImage:
                    await HandleRequestBackgroundImage(client, msg);
                    break;
                // None of the Emp* types below is in needsAuth, so this method applies no Employee
                // check before calling their handlers.
                case MessageType.EmployeeClientLogin:
                    await HandleEmployeeClientLogin(client, msg);
                    break;
                case MessageType.EmpStartGuestSession:
                    await HandleEmpGuestSession(client, msg);
                    break;
                case MessageType.EmpUnlockMember:
                    await HandleEmpUnlockMember(client, msg);
                    break;
                case MessageType.EmpAdminLogin:
                    await HandleEmpAdminLogin(client, msg);
                    break;
                // Unlike the Emp* types above it, AdminLoginUser is in needsAuth. It is reached
                // only from a connection whose Employee is set and that passed
                // CheckPrivatePaymentMethod.
                case MessageType.AdminLoginUser:
                    await HandleAdminLoginUser(client, msg);
                    break;
                case MessageType.UpdateMouseSpeed:
                    // HandleUpdateMouseSpeed, HandleAcceptRules and HandleClientNetworkStatus are
                    // called without await. ProcessMessage continues only after each returns, and
                    // an exception they throw surfaces directly from this call.
                    HandleUpdateMouseSpeed(client, msg);
                    break;
                case MessageType.AcceptRules:
                    HandleAcceptRules(client, msg);
                    break;
                case MessageType.ClientNetworkStatus:
                    HandleClientNetworkStatus(client, msg);
                    break;
                case MessageType.ClientAdminMode:
                    await HandleClientAdminMode(client, msg);
                    break;
                // TransferBalance and GetMemberBalance are outside needsAuth.
                // HandleGetMemberBalance receives only the connection, so whatever balance it
                // reports cannot come from this message's payload.
                case MessageType.TransferBalance:
                    await Handle_ClientTransferBalance(client, msg);
                    break;
                case MessageType.GetMemberBalance:
                    await HandleGetMemberBalance(client);
                    break;
                // Offline session reports and local-session notices are also outside the gate and
                // pass the full message to their handlers.
                case MessageType.OfflineSessionReport:
                    await HandleOfflineSessionReport(client, msg);
                    break;
                case MessageType.NotifyLocalSession:
                    await HandleNotifyLocalSession(client, msg);
                    break;
                // HandleSafeShutdown takes only the connection, so the payload of a SafeShutdown
                // message plays no part in what it does.
                case MessageType.SafeShutdown:
                    await HandleSafeShutdown(client);
                    break;
                case MessageType.GetAppImage:
                    await HandleGetAppImage(client, msg);
                    break;
                // Upload begin and chunk messages go to separate handlers. Any pairing of a chunk
                // with its begin message has to rest on state those handlers keep, because this
                // dispatcher holds none.
                case MessageType.PersonalFileUploadBegin:
                    await HandlePersonalFileUploadBegin(client, msg);
                    break;
                case MessageType.PersonalFileUploadChunk:
                    await HandlePersonalFileUploadChunk(client, msg);
                    break;
                case MessageType.PersonalFileDownloadRequest:
                    await HandlePersonalFileDownloadRequest(client, msg);
                    break;
                case MessageType.PersonalFilesLogoutSyncComplete:
                    // This completes the logout personal-file sync task if one is pending, and
                    // whoever awaits it resumes with true. The ?. makes this a no-op when
                    // PendingPufSyncCompleteTcs is null. TrySetResult returns false instead of
                    // throwing when the task is already completed, cancelled or faulted, so a
                    // duplicate or late message changes nothing.
                    client.PendingPufSyncCompleteTcs?.TrySetResult(true);
                    break;
                // App launch, app exit and blocked-process reports carry no Employee requirement
                // and are passed through with their payloads.
                case MessageType.ReportAppLaunch:
                    await HandleReportAppLaunch(client, msg);
                    break;
                case MessageType.ReportAppExit:
                    await HandleReportAppExit(client, msg);
                    break;
                case MessageType.ReportBlockedProcess:
                    await HandleReportBlockedProcess(client, msg);
                    break;
                // Screen-share types split across the gate. RequestScreenShare, RemoteInput and
                // StopScreenShare are in needsAuth. ScreenFrame, ScreenSharePort and
                // RemoteClipboardResult are not, so their handlers run for any connection.
                case MessageType.ScreenFrame:
                    await HandleScreenFrameRelay(client, msg);
                    break;
                case MessageType.ScreenSharePort:
                    await HandleScreenSharePort(client, msg);
                    break;
                case MessageType.RequestScreenShare:
                    await HandleRequestScreenShare(client, msg);
                    break;
                case MessageType.RemoteInput:
                    await HandleRemoteInputRelay(client, msg);
                    break;
                case MessageType.StopScreenShare:
                    await HandleStopScreenShare(client, msg);
                    break;
                case MessageType.RemoteClipboardResult:
                    await HandleRemoteClipboardResult(client, msg);
                    break;
                // Voice chat follows the same split. RequestVoiceChat and StopVoiceChat need an
                // Employee, while VoiceChatPort, VoiceFrameToAdmin and VoiceFrameToClient do not.
                case MessageType.RequestVoiceChat:
                    await HandleRequestVoiceChat(client, msg);
                    break;
                case MessageType.VoiceChatPort:
                    await HandleVoiceChatPort(client, msg);
                    break;
                case MessageType.VoiceFrameToAdmin:
                    await HandleVoiceFrameToAdmin(client, msg);
                    break;
                case MessageType.VoiceFrameToClient:
                    await HandleVoiceFrameToClient(client, msg);
                    break;
                case MessageType.StopVoiceChat:
                    await HandleStopVoiceChat(client, msg);
                    break;
                // For file transfer, RequestFileTransferSession, StopFileTransferSession and
                // FileTransferRequest are in needsAuth. FileTransferPort, FileTransferSessionReady
                // and FileTransferResponse are not.
                case MessageType.RequestFileTransferSession:
                    await HandleRequestFileTransferSession(client, msg);
                    break;
                case MessageType.FileTransferPort:
                    await HandleFileTransferPort(client, msg);
                    break;
                case MessageType.FileTransferSessionReady:
                    await HandleFileTransferSessionReady(client, msg);
                    break;
                case MessageType.StopFileTransferSession:
                    await HandleStopFileTransferSession(client, msg);
                    break;
                case MessageType.FileTransferRequest:
                    await HandleFileTransferRequestRelay(client, msg);
                    break;
                case MessageType.FileTransferResponse:
                    await HandleFileTransferResponseRelay(client, msg);
                    break;
                // AdminConnect and AdminReAuth are outside needsAuth, so they are handled without
                // the Employee check.
                case MessageType.AdminConnect:
                    await HandleAdminConnect(client, msg);
                    break;
                case MessageType.AdminReAuth:
                    await HandleAdminReAuth(client, msg);
                    break;
                case MessageType.GetComputerList:
                    // The computer list is sent with only the connection as argument, so the
                    // request payload cannot narrow it.
                    await SendComputerList(client);
                    break;
                case MessageType.StartPrepaidSession:
                    await HandleStartPrepaid(client, msg);
                    break;
                case MessageType.StartPostpaidSession:
                    await HandleStartPostpaid(client, msg);
                    break;
                case MessageType.StopSession:
                    await HandleStopSession(client, msg);
                    break;
                // Time-credit operations are all in needsAuth. HandleGetTimeCreditPresets takes
                // only the connection, while the save and the per-credit operations receive the
                // message.
                case MessageType.AddTimeCredit:
                    await HandleAddTimeCredit(client, msg);
                    break;
                case MessageType.MarkTimeCreditPaid:
                    await HandleMarkTimeCreditPaid(client, msg);
                    break;
                case MessageType.VoidTimeCredit:
                    await HandleVoidTimeCredit(client, msg);
                    break;
                case MessageType.SettleGuestOnPayAll:
                    await HandleSettleGuestOnPayAll(client, msg);
                    break;
                case MessageType.GetTimeCredits:
                    await HandleGetTimeCredits(client, msg);
                    break;
                case MessageType.GetTimeCreditPresets:
                    await HandleGetTimeCreditPresets(client);
                    break;
                case MessageType.SaveTimeCreditPresets:
                    await HandleSaveTimeCreditPresets(client, msg);
                    break;
                case MessageType.MoveSession:
                    await HandleMoveSession(client, msg);
                    break;
                case MessageType.ChangePlayerCount:
                    // HandleChangePlayerCount takes the message first and the client second. So do
                    // HandleResumeSessionAsync, HandleApproveProductRequestAsync,
                    // HandleVoidSession, ProcessProductTransactAsync and HandleVoidProductAsync.
                    // Because the two parameter types differ, swapped arguments fail to compile
                    // rather than misbehave.
                    await HandleChangePlayerCount(msg, client);
                    break;
                case MessageType.ResolveTimeCredit:
                    await HandleResolveTimeCredit(client, msg);
                    break;
                case MessageType.ResumeSession:
                    await HandleResumeSessionAsync(msg, client);
                    break;
                case MessageType.LockComputer:
                    await HandleLock(client, msg);
                    break;
                case MessageType.SetLogoutDisallowed:
                    // SetLogoutDisallowed is in needsAuth like the lock and unlock cases around
                    // it.
                    await HandleSetLogoutDisallowed(client, msg);
                    break;
                case MessageType.UnlockComputer:
                    await Handle_UnlockComputer(client, msg);
                    break;
                case MessageType.ReserveComputer:
                    // Reserve and unreserve share HandleReserve, and the third argument sets the
                    // direction: true for ReserveComputer, false for UnreserveComputer. Example:
                    // an UnreserveComputer message becomes HandleReserve(client, msg, false).
                    await HandleReserve(client, msg, true);
                    break;
                case MessageType.UnreserveComputer:
                    await HandleReserve(client, msg, false);
                    break;
                case MessageType.MarkOutOfOrder:
                    await HandleMarkOutOfOrder(client, msg);
                    break;
                case MessageType.UnmarkOutOfOrder:
                    await HandleUnmarkOutOfOrder(client, msg);
                    break;
                case MessageType.SendMessage:
                    await HandleSendMessage(client, msg);
                    break;
                case MessageType.BatchComputerCommand:
                    // BatchComputerCommand is handled by HandleSetComputerNumbersAsync. The label
                    // and the handler name differ, so searching for one will not find the other.
                    await HandleSetComputerNumbersAsync(client, msg);
                    break;
                case MessageType.BatchStartPrepaidSession:
                    // The batch session starts and BatchAddTimeCredit each have their own handler
                    // rather than looping over the single-computer handlers here.
                    await HandleBatchStartPrepaidSession(client, msg);
                    break;
                case MessageType.BatchStartPostpaidSession:
                    await HandleBatchStartPostpaidSession(client, msg);
                    break;
                case MessageType.BatchAddTimeCredit:
                    await HandleBatchAddTimeCredit(client, msg);
                    break;
                case MessageType.GetMemberList:
                    // The member list, like the other Send*List calls in this switch, is built
                    // without the payload.
                    await SendMemberList(client);
                    break;
                case MessageType.GetMember:
                    await HandleGetMember(client, msg);
                    break;
                case MessageType.GetOrCreateGuestMember:
                    await HandleGetOrCreateGuestMember(client, msg);
                    break;
                case MessageType.AddMember:
                    await HandleAddMember(client, msg);
                    break;
                case MessageType.UpdateMember:
                    await HandleUpdateMember(client, msg);
                    break;
                case MessageType.DeleteMember:
                    await HandleDeleteMember(client, msg);
                    break;
                case MessageType.AddBalance:
                    await HandleAddBalance(client, msg);
                    break;
                case MessageType.WithdrawBalance:
                    await HandleWithdrawBalance(client, msg);
                    break;
                case MessageType.AdjustMemberBalance:
                    await HandleAdjustMemberBalance(client, msg);
                    break;
                case MessageType.SetMemberLocked:
                    await HandleSetMemberLocked(client, msg);
                    break;
                case MessageType.BatchSetMemberLocked:
                    // BatchSetMemberLocked has its own handler, separate from SetMemberLocked, and
                    // both are in needsAuth.
                    await HandleBatchSetMemberLocked(client, msg);
                    break;
                case MessageType.ResetMemberPassword:
                    await HandleResetPassword(client, msg);
                    break;
                case MessageType.SetMemberNeedsProfileUpdate:
                    await HandleSetNeedsProfile(client, msg);
                    break;
                case MessageType.SetMemberUserGroup:
                    await HandleSetUserGroup(client, msg);
                    break;
                case MessageType.AddMemberNote:
                    await HandleAddMemberNote(client, msg);
                    break;
                case MessageType.GetMemberNotes:
                    await HandleGetMemberNotes(client, msg);
                    break;
                case MessageType.ClearMemberNotes:
                    await HandleClearMemberNotes(client, msg);
                    break;
                case MessageType.GetProducts:
                    // GetProducts is not in needsAuth, unlike AddProduct, UpdateProduct and the
                    // other product operations. The product list is therefore sent to any
                    // connection that asks, and SendProductList gets no payload to filter by.
                    await SendProductList(client);
                    break;
                case MessageType.GetStockReportHistory:
                    await SendStockReportHistory(client, msg);
                    break;
                case MessageType.AdjustProductStock:
                    await HandleAdjustProductStock(client, msg);
                    break;
                case MessageType.SubmitStockReport:
                    await HandleSubmitStockReport(client, msg);
                    break;
                case MessageType.AddProduct:
                    await HandleAddProduct(client, msg);
                    break;
                case MessageType.UpdateProduct:
                    await HandleUpdateProduct(client, msg);
                    break;
                case MessageType.DeleteProduct:
                    await HandleDeleteProduct(client, msg);
                    break;
                case MessageType.AddProductToSession:
                    await HandleAddProductToSession(client, msg);
                    break;
                case MessageType.GetSessionProducts:
                    await HandleGetSessionProducts(client, msg);
                    break;
                case MessageType.GetProductGroups:
                    await SendProductGroupList(client);
                    break;
                case MessageType.AddProductGroup:
                    await HandleAddProductGroup(client, msg);
                    break;
                case MessageType.UpdateProductGroup:
                    await HandleUpdateProductGroup(client, msg);
                    break;
                case MessageType.DeleteProductGroup:
                    await HandleDeleteProductGroup(client, msg);
                    break;
                case MessageType.GetProductRequests:
                    await SendProductRequests(client);
                    break;
                case MessageType.AcceptProductRequest:
                    // Accept and decline share HandleApproveProductRequestAsync, with the message
                    // as the first argument. The bool is true for AcceptProductRequest and false
                    // for DeclineProductRequest.
                    await HandleApproveProductRequestAsync(msg, true, client);
                    break;
                case MessageType.DeclineProductRequest:
                    await HandleApproveProductRequestAsync(msg, false, client);
                    break;
                case MessageType.GetAppCategories:
                    await SendAppCategories(client);
                    break;
                case MessageType.AddAppCategory:
                    await HandleAddAppCategory(client, msg);
                    break;
                case MessageType.UpdateAppCategory:
                    await HandleUpdateAppCategory(client, msg);
                    break;
                case MessageType.DeleteAppCategory:
                    await HandleDeleteAppCategory(client, msg);
                    break;
                case MessageType.GetApps:
                    await SendAppList(client);
                    break;
                case MessageType.AddApp:
                    await HandleAddApp(client, msg);
                    break;
                case MessageType.UpdateApp:
                    await HandleUpdateApp(client, msg);
                    break;
                case MessageType.DeleteApp:
                    await HandleDeleteApp(client, msg);
                    break;
                case MessageType.GetBookings:
                    await SendBookings(client);
                    break;
                case MessageType.AddBooking:
                    await HandleAddBooking(client, msg);
                    break;
                case MessageType.EditBooking:
                    await HandleEditBooking(client, msg);
                    break;
                case MessageType.CancelBooking:
                    // Cancel and release reuse HandleBookingStatus and differ only in the
                    // BookingStatus passed: Cancelled or Released. DeleteBooking goes to its own
                    // handler instead of a third status.
                    await HandleBookingStatus(client, msg, Shared.Models.BookingStatus.Cancelled);
                    break;
                case MessageType.ReleaseBooking:
                    await HandleBookingStatus(client, msg, Shared.Models.BookingStatus.Released);
                    break;
                case MessageType.DeleteBooking:
                    await HandleDeleteBooking(client, msg);
                    break;
                case MessageType.GetBookingLogs:
                    await HandleGetBookingLogs(client, msg);
                    break;
                case MessageType.GetSecurityProfiles:
                    // For security profiles, pricing profiles and daily cap rules, the Get
                    // handlers take only the connection, while Save and Delete receive the message
                    // carrying the item.
                    await HandleGetSecurityProfiles(client);
                    break;
                case MessageType.SaveSecurityProfile:
                    await HandleSaveSecurityProfile(client, msg);
                    break;
                case MessageType.DeleteSecurityProfile:
                    await HandleDeleteSecurityProfile(client, msg);
                    break;
                case MessageType.GetPricingProfiles:
                    await HandleGetPricingProfiles(client);
                    break;
                case MessageType.SavePricingProfile:
                    await HandleSavePricingProfile(client, msg);
                    break;
                case MessageType.DeletePricingProfile:
                    await HandleDeletePricingProfile(client, msg);
                    break;
                case MessageType.GetDailyCapRules:
                    await HandleGetDailyCapRules(client);
                    break;
                case MessageType.SaveDailyCapRule:
                    await HandleSaveDailyCapRule(client, msg);
                    break;
                case MessageType.DeleteDailyCapRule:
                    await HandleDeleteDailyCapRule(client, msg);
                    break;
                case MessageType.GetEmployees:
                    await SendEmployeeList(client);
                    break;
                case MessageType.AddEmployee:
                    await HandleAddEmployee(client, msg);
                    break;
                case MessageType.UpdateEmployee:
                    await HandleUpdateEmployee(client, msg);
                    break;
                case MessageType.GetEmployeeGroups:
                    // Employee groups have list, add, update, delete and assign cases.
                    // AssignEmployeeGroup is a separate message from UpdateEmployee.
                    await SendEmployeeGroupList(client);
                    break;
                case MessageType.AddEmployeeGroup:
                    await HandleAddEmployeeGroup(client, msg);
                    break;
                case MessageType.UpdateEmployeeGroup:
                    await HandleUpdateEmployeeGroup(client, msg);
                    break;
                case MessageType.DeleteEmployeeGroup:
                    await HandleDeleteEmployeeGroup(client, msg);
                    break;
                case MessageType.AssignEmployeeGroup:
                    await HandleAssignEmployeeGroup(client, msg);
                    break;
                case MessageType.GetUserGroups:
                    await SendUserGroupList(client);
                    break;
                case MessageType.AddUserGroup:
                    await HandleAddUserGroup(client, msg);
                    break;
                case MessageType.UpdateUserGroup:
                    await HandleUpdateUserGroup(client, msg);
                    break;
                case MessageType.DeleteUserGroup:
                    await HandleDeleteUserGroup(client, msg);
                    break;
                case MessageType.GetRates:
                    await SendRateList(client);
                    break;
                case MessageType.GetTrafficStats:
                    await HandleGetTrafficStats(client);
                    break;
                case MessageType.GetTrafficStatsSince:
                    {
                        // The payload is parsed into a dynamic JSON object, so SinceId is resolved
                        // at run time. A missing or null SinceId makes the int cast throw, and
                        // malformed JSON makes DeserializeObject throw. Neither is caught, so the
                        // exception leaves ProcessMessage and no reply is sent.
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // A JSON number such as 120 goes through the token's explicit int
                        // conversion and gives since = 120.
                        int since = (int)dp.SinceId;
                        // The snapshots from GetTrafficSnapshotsSince, called with since and the
                        // fixed argument 7, are wrapped as a TrafficStats message and sent only to
                        // the requesting connection.
                        await SendTo(client, NetworkMessage.Create(MessageType.TrafficStats,
                            _db.GetTrafficSnapshotsSince(since, 7)));
                        break;
                    }
                case MessageType.GetActivityLogs:
                    await HandleGetLogs(client);
                    break;
                case MessageType.GetActivityLogsSince:
                    {
                        // This follows the traffic case but reads the activity log. The braces
                        // give each case its own scope, which is what allows dp and since to be
                        // declared again inside one switch block.
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        int since = (int)dp.SinceId;
                        // GetLogsSinceId receives since and the fixed argument 24, and the result
                        // is answered as ActivityLogList.
                        await SendTo(client, NetworkMessage.Create(MessageType.ActivityLogList,
                            _db.GetLogsSinceId(since, 24)));
                        break;
                    }
                case MessageType.GetActivityLogsInRange:
                    {
                        // From and To are also read from a dynamic object, so a missing field
                        // throws the same way SinceId does.
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        // Json.NET's default settings turn ISO 8601 date strings into date tokens,
                        // which the DateTime cast accepts directly.
                        DateTime from = (DateTime)dp.From;
                        DateTime to = (DateTime)dp.To;
                        // The range goes to GetLogsInRange as received; this method does not check
                        // that From precedes To. The reply type is ActivityLogRangeList, which
                        // differs from the since-based query, so a receiver can tell the two
                        // answers apart.
                        await SendTo(client, NetworkMessage.Create(MessageType.ActivityLogRangeList,
                            _db.GetLogsInRange(from, to)));
                        break;
                    }
                case MessageType.GetFinancialSummary:
                    await HandleGetFinancial(client, msg);
                    break;
                case MessageType.GetSettings:
                    await HandleGetSettings(client);
                    break;
                case MessageType.UpdateSetting:
                    await HandleUpdateSetting(client, msg);
                    break;
                case MessageType.GetUnpaidSessions:
                    // This is answered inline: the unpaid sessions are read from _db and sent
                    // without consulting the payload.
                    await SendTo(client, NetworkMessage.Create(MessageType.UnpaidSessionList, _db.GetUnpaidSessions()));
                    break;
                case MessageType.GetMemberSessions:
                    await HandleGetMemberSessions(client, msg);
                    break;
                case MessageType.GetMemberLogs:
                    await HandleGetMemberLogs(client, msg);
                    break;
                case MessageType.GetPaymentMethods:
                    // activeOnly: false means inactive methods are included. includePrivate is
                    // true only when the employee has full access, and the ?. with ?? false yields
                    // false for a null Employee, though the gate above already requires one for
                    // this type. Example: an employee with IsFullAccess false receives the list
                    // without private methods.
                    await SendTo(client, NetworkMessage.Create(MessageType.PaymentMethodList, _db.GetPaymentMethods(activeOnly: false, includePrivate: client.Employee?.IsFullAccess ?? false)));
                    break;
                case MessageType.StartPrepaidPaid:
                    await HandleStartPrepaidPaid(client, msg);
                    break;
                case MessageType.MarkSessionPaid:
                    // MarkSessionPaid is handled by HandleAdminPayMarkPayAsync, whose name does
                    // not match the message type.
                    await HandleAdminPayMarkPayAsync(client, msg);
                    break;
                case MessageType.MarkSessionUnpaid:
                    await HandleMarkSessionUnpaid(client, msg);
                    break;
                case MessageType.HideSession:
                    await HandleHideSession(client, msg);
                    break;
                case MessageType.VoidSession:
                    await HandleVoidSession(msg, client);
                    break;
                case MessageType.TransferDebtToMember:
                    await HandleTransferDebt(client, msg);
                    break;
                case MessageType.DismissDebtor:
                    await HandleDismissDebtor(client, msg);
                    break;
                case MessageType.GetDismissedDebtors:
                    // The dismissed-debtor ids are sent straight from _db, with no handler in
                    // between and no use of the payload.
                    await SendTo(client, NetworkMessage.Create(MessageType.DismissedDebtorList, _db.GetDismissedDebtorIds()));
                    break;
                case MessageType.TransferGuestDebtToMember:
                    await HandleTransferGuestDebtToMember(client, msg);
                    break;
                case MessageType.SetMemberMaxDebt:
                    await HandleSetMaxDebt(client, msg);
                    break;
                case MessageType.ChangeUsername:
                    await HandleChangeUsername(client, msg);
                    break;
                case MessageType.AddProductChargeToMember:
                    await HandleAddProductChargeToMember(client, msg);
                    break;
                case MessageType.AddGuestSaleCart:
                    await HandleAddGuestSaleCart(client, msg);
                    break;
                case MessageType.GetUserSession:
                    await HandleGetUserSession(client, msg);
                    break;
                case MessageType.MarkProductPaid:
                    // MarkProductPaid is handled by ProcessProductTransactAsync, and VoidProduct
                    // by HandleVoidProductAsync. Both take the message first.
                    await ProcessProductTransactAsync(msg, client);
                    break;
                case MessageType.VoidProduct:
                    await HandleVoidProductAsync(msg, client);
                    break;
                case MessageType.RefreshUserSession:
                    await HandleRefreshUserSession(client, msg);
                    break;
                case MessageType.GetFinancialReport:
                    await HandleGetFinancialReport(client, msg);
                    break;
                case MessageType.GetFinancialAdjustments:
                    await HandleGetFinancialAdjustments(client, msg);
                    break;
                case MessageType.UpdateFinancialDate:
                    await HandleUpdateFinancialDate(client, msg);
                    break;
                case MessageType.VoidBalanceTransaction:
                    await HandleVoidBalanceTransaction(client, msg);
                    break;
                case MessageType.GetOfferPackages:
                    await HandleGetOfferPackages(client);
                    break;
                case MessageType.AddOfferPackage:
                    await HandleAddOfferPackage(client, msg);
                    break;
                case MessageType.UpdateOfferPackage:
                    await HandleUpdateOfferPackage(client, msg);
                    break;
                case MessageType.DeleteOfferPackage:
                    await HandleDeleteOfferPackage(client, msg);
                    break;
                case MessageType.AssignOfferToMember:
                    await HandleAssignOfferToMember(client, msg);
                    break;
                case MessageType.GetMemberOffers:
                    // GetMemberOffers is outside needsAuth, while assigning, voiding and paying
                    // offers are inside it.
                    await HandleGetMemberOffers(client, msg);
                    break;
                case MessageType.VoidMemberOffer:
                    await HandleVoidMemberOffer(client, msg);
                    break;
                case MessageType.MarkOfferPaid:
                    await HandleMarkOfferPaid(client, msg);
                    break;
                case MessageType.GetGiftRequests:
                    await HandleGetGiftRequests(client);
                    break;
                case MessageType.SubmitGiftRequest:
                    // SubmitGiftRequest is outside needsAuth. Approving, rejecting and listing
                    // gift requests are inside it.
                    await HandleSubmitGiftRequest(client, msg);
                    break;
                case MessageType.ApproveGiftRequest:
                    await HandleApproveGiftRequest(client, msg);
                    break;
                case MessageType.RejectGiftRequest:
                    await HandleRejectGiftRequest(client, msg);
                    break;
                case MessageType.GetOfferAnalytics:
                    await HandleGetOfferAnalytics(client);
                    break;
                case MessageType.GetGameWishes:
                    await HandleAdminGetGameWishes(client);
                    break;
                case MessageType.DismissGameWish:
                    // HandleAdminDismissGameWish is called without await, unlike the admin
                    // handlers around it, so it runs to completion before the switch exits.
                    HandleAdminDismissGameWish(client, msg);
                    break;
                case MessageType.GetClientBookingRequests:
                    await HandleAdminGetClientBookingRequests(client);
                    break;
                case MessageType.AdminSetLeaderboardOptOut:
                    // HandleAdminSetLeaderboardOptOut is also called synchronously. It is in
                    // needsAuth, whereas the SetLeaderboardOptOut case further down is not.
                    HandleAdminSetLeaderboardOptOut(client, msg);
                    break;
                // ── News ──
                case MessageType.GetNewsList:
                    await HandleGetNewsList(client);
                    break;
                case MessageType.AddNews:
                    await HandleAddNews(client, msg);
                    break;
                case MessageType.UpdateNews:
                    await HandleUpdateNews(client, msg);
                    break;
                case MessageType.DeleteNews:
                    await HandleDeleteNews(client, msg);
                    break;
                case MessageType.GetLeaderboard:
                    // GetLeaderboard sits among the news cases but is not in needsAuth, while
                    // every news type is.
                    await HandleGetLeaderboard(client, msg);
                    break;
                // ── Expenses (Harcamalar) ──
                case MessageType.GetExpenses:
                    await HandleGetExpenses(client, msg);
                    break;
                case MessageType.AddExpense:
                    await HandleAddExpense(client, msg);
                    break;
                case MessageType.UpdateExpense:
                    await HandleUpdateExpense(client, msg);
                    break;
                case MessageType.VoidExpense:
                    await HandleVoidExpense(client, msg);
                    break;
                case MessageType.DuplicateRecurringExpenses:
                    // DuplicateRecurringExpenses receives the message, so the choice of expenses
                    // to copy comes from its payload and not from state held here.
                    await HandleDuplicateRecurringExpenses(client, msg);
                    break;
                case MessageType.GetExpenseCategories:
                    await HandleGetExpenseCategories(client);
                    break;
                case MessageType.AddExpenseCategory:
                    await HandleAddExpenseCategory(client, msg);
                    break;
                case MessageType.UpdateExpenseCategory:
                    await HandleUpdateExpenseCategory(client, msg);
                    break;
                case MessageType.DeleteExpenseCategory:
                    await HandleDeleteExpenseCategory(client, msg);
                    break;

                // Refresh notifications are relayed to all admin clients
                case MessageType.AdminRefreshProducts:
                case MessageType.AdminRefreshApps:
                case MessageType.AdminRefreshChatAccent:
                    // The three refresh types are not in needsAuth. The incoming msg object itself
                    // is forwarded to every admin connection, with no new message built.
                    List<ConnectedClient> adminBroadcastSnapshot;
                    // The admin list is copied under _adminLock, and the sends happen after the
                    // lock is released. C# forbids await inside a lock statement. Iterating the
                    // copy also means admins that connect or disconnect during the sends neither
                    // change the loop nor cause a collection-modified exception.
                    lock (_adminLock) { adminBroadcastSnapshot = new List<ConnectedClient>(_adminClients); }
                    // The sends run one after another, so a slow SendTo delays the rest, and an
                    // exception from one would end the loop. A sender that is itself in
                    // _adminClients receives its own message back.
                    foreach (var adminTarget in adminBroadcastSnapshot)
                        await SendTo(adminTarget, msg);
                    break;

                case MessageType.HelpRequest:
                    // From here to the end of the switch, only ClientBookingDecision is in
                    // needsAuth. HelpRequest, GetOnlineMembers, GetMemberTransactions and the
                    // other cases run without the Employee check.
                    await HandleHelpRequest(client, msg);
                    break;
                case MessageType.MessageReply:
                    await HandleMessageReply(client, msg);
                    break;
                case MessageType.CurrentlyPlaying:
                    await HandleCurrentlyPlaying(client, msg);
                    break;
                case MessageType.RunningAppsUpdate:
                    await HandleRunningAppsUpdate(client, msg);
                    break;

                case MessageType.GetOnlineMembers:
                    await HandleGetOnlineMembers(client);
                    break;
                case MessageType.GetMemberTransactions:
                    await HandleGetMemberTransactions(client, msg);
                    break;
                case MessageType.GetMilestoneProgress:
                    await HandleGetMilestoneProgress(client, msg);
                    break;
                case MessageType.SubmitGameWish:
                    await HandleSubmitGameWish(client, msg);
                    break;
                case MessageType.SetLeaderboardOptOut:
                    // HandleSetLeaderboardOptOut is called without await and finishes before the
                    // switch exits.
                    HandleSetLeaderboardOptOut(client, msg);
                    break;
                case MessageType.ClientBookingRequest:
                    await HandleClientBookingRequest(client, msg);
                    break;
                case MessageType.ClientBookingDecision:
                    // Despite its client-style name, ClientBookingDecision is in needsAuth, so it
                    // needs a set Employee. ClientBookingRequest just above does not.
                    await HandleClientBookingDecision(client, msg);
                    break;
                case MessageType.SetMemberAccentColor:
                    // HandleSetMemberAccentColor is another synchronous call; any exception it
                    // throws comes straight out of ProcessMessage.
                    HandleSetMemberAccentColor(client, msg);
                    break;
                case MessageType.UpdateCheckRequest:
                    // The update check and the file request are awaited separately. Each message
                    // is handled on its own, and no state from one is kept here for the next.
                    await HandleUpdateCheckRequest(client, msg);
                    break;
                case MessageType.UpdateFileRequest:
                    await HandleUpdateFileRequest(client, msg);
                    break;
                case MessageType.ModuleUpdated:
                    // ModuleUpdated is called synchronously and is the last case. Any type not
                    // matched above falls out of the switch with no action.
                    HandleModuleUpdated(client, msg);
                    break;
            }
        }
    }
}
