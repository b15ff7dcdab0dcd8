using System.Collections.Concurrent;
using System.Net.Sockets;
using Rennetor.Server.Data;
using Rennetor.Server.Helpers;
using Rennetor.Shared.Network;
using Rennetor.Shared.Security;
using Newtonsoft.Json;
using Serilog;
using Rennetor.Server.Models;
using Rennetor.Shared.Models;


using System.IO;
namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task ProcessMessage(ConnectedClient client, NetworkMessage msg)
        {
            var needsAuth = msg.Type is MessageType.AdminGetComputerList or MessageType.AdminGetMemberList
                or MessageType.AdminGetMember or MessageType.AdminGetOrCreateGuestMember
                or MessageType.AdminStartPrepaid or MessageType.AdminStartPostpaid
                or MessageType.LoginRequestAdmin or MessageType.AdminStopSession
                or MessageType.AdminMoveSession or MessageType.AdminChangePlayerCount
                or MessageType.AdminResolveTimeCredit or MessageType.AdminResumeSession
                or MessageType.AdminLock or MessageType.AdminUnlock
                or MessageType.AdminReserve or MessageType.AdminUnreserve
                or MessageType.AdminMarkOutOfOrder or MessageType.AdminUnmarkOutOfOrder
                or MessageType.AdminBatchComputerCommand or MessageType.AdminBatchStartPrepaid
                or MessageType.AdminBatchStartPostpaid
                or MessageType.AdminAddMember or MessageType.AdminUpdateMember or MessageType.AdminDeleteMember
                or MessageType.AdminAddBalance or MessageType.AdminWithdrawBalance
                or MessageType.AdminSetMemberLocked or MessageType.AdminResetPassword
                or MessageType.AdminSetNeedsProfile or MessageType.AdminSetUserGroup
                or MessageType.AdminAddMemberNote or MessageType.AdminGetMemberNotes
                or MessageType.AdminClearMemberNotes
                or MessageType.AdminSendMessage or MessageType.AdminGetRateList
                or MessageType.AdminAddProduct or MessageType.AdminUpdateProduct or MessageType.AdminDeleteProduct
                or MessageType.AdminAdjustProductStock or MessageType.AdminSubmitStockReport
                or MessageType.AdminAddProductToSession or MessageType.AdminGetSessionProducts
                or MessageType.AdminGetProductGroupList or MessageType.AdminAddProductGroup
                or MessageType.AdminUpdateProductGroup or MessageType.AdminDeleteProductGroup
                or MessageType.AdminResolveRequest or MessageType.AdminRejectRequest
                or MessageType.AdminGetProductRequests
                or MessageType.AdminGetBookings or MessageType.AdminAddBooking or MessageType.AdminEditBooking
                or MessageType.AdminConfirmBooking or MessageType.AdminMarkArrived
                or MessageType.AdminDeleteBooking or MessageType.AdminGetBookingLogs
                or MessageType.AdminGetEmployeeList or MessageType.AdminAddEmployee or MessageType.AdminUpdateEmployee
                or MessageType.AdminGetUserGroupList or MessageType.AdminAddUserGroup
                or MessageType.AdminUpdateUserGroup or MessageType.AdminDeleteUserGroup
                or MessageType.AdminGetAppCategories or MessageType.AdminAddAppCategory
                or MessageType.AdminUpdateAppCategory or MessageType.AdminDeleteAppCategory
                or MessageType.AdminGetAppList or MessageType.AdminAddApp
                or MessageType.AdminUpdateApp or MessageType.AdminDeleteApp
                or MessageType.AdminGetTrafficStats or MessageType.AdminGetLogs
                or MessageType.AdminGetFinancial or MessageType.AdminGetSettings or MessageType.AdminUpdateSetting
                or MessageType.AdminGetUnpaidSessions
                or MessageType.AdminMarkSessionPaid or MessageType.AdminMarkSessionUnpaid
                or MessageType.AdminVoidSession or MessageType.AdminTransferDebt
                or MessageType.AdminSetMaxDebt or MessageType.AdminChangeUsername
                or MessageType.AdminGetMemberSessions or MessageType.AdminGetMemberLogs
                or MessageType.AdminGetPaymentMethods
                or MessageType.AdminGetLogsDelta or MessageType.AdminGetTrafficDelta
                or MessageType.AdminStartPrepaidPaid or MessageType.AdminGetUserSession
                or MessageType.AdminMarkProductPaid or MessageType.AdminVoidProduct
                or MessageType.AdminGetFinancialReport
                or MessageType.AdminGetOfferPackages or MessageType.AdminAddOfferPackage
                or MessageType.AdminUpdateOfferPackage or MessageType.AdminDeleteOfferPackage
                or MessageType.AdminAssignOfferToMember or MessageType.AdminVoidMemberOffer
                or MessageType.AdminMarkOfferPaid or MessageType.AdminGetGiftRequests
                or MessageType.AdminApproveGiftRequest or MessageType.AdminRejectGiftRequest
                or MessageType.AdminGetOfferAnalytics
                or MessageType.AdminGetStockReportHistory
                or MessageType.AdminAddProductChargeToMember or MessageType.AdminAddGuestSaleCart
                or MessageType.AdminGetEmployeeGroupList or MessageType.AdminAddEmployeeGroup
                or MessageType.AdminUpdateEmployeeGroup or MessageType.AdminDeleteEmployeeGroup
                or MessageType.AdminAssignEmployeeGroup
                or MessageType.RequestScreenShare or MessageType.StopScreenShare
                or MessageType.RemoteInputRelay
                or MessageType.RequestVoiceChat or MessageType.StopVoiceChat
                or MessageType.RequestFileTransferSession or MessageType.StopFileTransferSession
                or MessageType.FileTransferRequestRelay
                or MessageType.AdminGetSecurityProfiles or MessageType.AdminSaveSecurityProfile
                or MessageType.AdminDeleteSecurityProfile
                or MessageType.AdminGetPricingProfiles or MessageType.AdminSavePricingProfile
                or MessageType.AdminDeletePricingProfile
                or MessageType.AdminGetDailyCapRules or MessageType.AdminSaveDailyCapRule
                or MessageType.AdminDeleteDailyCapRule
                or MessageType.AdminRefreshUserSession or MessageType.AdminHideSession
                or MessageType.AdminBatchAddTimeCredit
                or MessageType.AdminGetNewsList or MessageType.AdminAddNews
                or MessageType.AdminUpdateNews or MessageType.AdminDeleteNews
                or MessageType.AdminAddTimeCredit or MessageType.AdminMarkTimeCreditPaid
                or MessageType.AdminVoidTimeCredit or MessageType.AdminGetTimeCredits
                or MessageType.AdminGetTimeCreditPresets or MessageType.AdminSaveTimeCreditPresets
                or MessageType.AdminDismissDebtor or MessageType.AdminGetDismissedDebtorIds
                or MessageType.AdminTransferGuestDebtToMember
                or MessageType.AdminGetGameWishes or MessageType.AdminDismissGameWish
                or MessageType.AdminSetLeaderboardOptOut
                or MessageType.AdminClientBookingDecision or MessageType.AdminGetClientBookingRequests
                or MessageType.AdminGetLogsRange
                or MessageType.AdminBatchSetMemberLocked
                or MessageType.AdminGetFinancialAdjustments or MessageType.AdminUpdateFinancialDatetime
                or MessageType.AdminVoidBalanceTransaction or MessageType.AdminSettleGuestOnPayAll
                or MessageType.AdminAdjustMemberBalance or MessageType.AdminSetLogoutDisallowed
                or MessageType.AdminGetExpenses or MessageType.AdminAddExpense
                or MessageType.AdminUpdateExpense or MessageType.AdminVoidExpense
                or MessageType.AdminDuplicateRecurringExpenses
                or MessageType.AdminGetExpenseCategories or MessageType.AdminAddExpenseCategory
                or MessageType.AdminUpdateExpenseCategory or MessageType.AdminDeleteExpenseCategory
                or MessageType.AdminGetProductList or MessageType.AdminGetMemberOffers
                or MessageType.AdminSubmitGiftRequest or MessageType.AdminGetOnlineMembers
                or MessageType.AdminGetMemberTransactions;

            if (needsAuth && client.Employee == null)
            {
                await SendError(client, "Not authenticated");
                return;
            }

            if (needsAuth && !await CheckPrivatePaymentMethod(client, msg))
            {
                return;
            }

            switch (msg.Type)
            {
                case MessageType.ClientConnect:
                    await HandleClientConnect(client, msg);
                    break;
                case MessageType.LoginRequest:
                    await HandleLoginRequest(client, msg);
                    break;
                case MessageType.LoginLogout:
                    await HandleLogout(client);
                    break;
                case MessageType.LoginFirstLoginSetup:
                    await HandleFirstLoginSetup(client, msg);
                    break;
                case MessageType.EmpScreenshotData:
                    await HandleScreenshotData(client, msg);
                    break;
                case MessageType.EmpRequestProductList:
                    await HandleProductRequest(client, msg);
                    break;
                case MessageType.ClientRequestBackgroundVideo:
                    await HandleRequestBackgroundVideo(client, msg);
                    break;
                case MessageType.ClientRequestBackgroundImage:
                    await HandleRequestBackgroundImage(client, msg);
                    break;
                case MessageType.EmployeeClientLogin:
                    await HandleEmployeeClientLogin(client, msg);
                    break;
                case MessageType.EmpRequestGuestSession:
                    await HandleEmpGuestSession(client, msg);
                    break;
                case MessageType.EmpUnlockMember:
                    await HandleEmpUnlockMember(client, msg);
                    break;
                case MessageType.EmpAdminLogin:
                    await HandleEmpAdminLogin(client, msg);
                    break;
                case MessageType.LoginRequestAdmin:
                    await HandleAdminLoginUser(client, msg);
                    break;
                case MessageType.EmpUpdateMouseSpeed:
                    HandleUpdateMouseSpeed(client, msg);
                    break;
                case MessageType.EmpAcceptRules:
                    HandleAcceptRules(client, msg);
                    break;
                case MessageType.EmpNetworkStatus:
                    HandleClientNetworkStatus(client, msg);
                    break;
                case MessageType.EmpAdminModeChanged:
                    await HandleClientAdminMode(client, msg);
                    break;
                case MessageType.EmpTransferBalance:
                    await HandleTransferBalance(client, msg);
                    break;
                case MessageType.EmpGetMemberBalance:
                    await HandleGetMemberBalance(client);
                    break;
                case MessageType.EmpOfflineSessionReport:
                    await HandleOfflineSessionReport(client, msg);
                    break;
                case MessageType.EmpNotifyLocalSession:
                    await HandleNotifyLocalSession(client, msg);
                    break;
                case MessageType.EmpSafeShutdown:
                    await HandleSafeShutdown(client);
                    break;
                case MessageType.GetAppImageSuccess:
                    await HandleGetAppImage(client, msg);
                    break;
                case MessageType.PersonalFileUploadBegin:
                    await HandlePersonalFileUploadBegin(client, msg);
                    break;
                case MessageType.PersonalFileUploadChunk:
                    await HandlePersonalFileUploadChunk(client, msg);
                    break;
                case MessageType.PersonalFileDownloadRequest:
                    await HandlePersonalFileDownloadRequest(client, msg);
                    break;
                case MessageType.EmpPufSyncComplete:
                    client.PendingPufSyncCompleteTcs?.TrySetResult(true);
                    break;
                case MessageType.EmpReportAppLaunch:
                    await HandleReportAppLaunch(client, msg);
                    break;
                case MessageType.EmpReportAppExit:
                    await HandleReportAppExit(client, msg);
                    break;
                case MessageType.EmpReportBlockedProcess:
                    await HandleReportBlockedProcess(client, msg);
                    break;
                case MessageType.ScreenFrameRelay:
                    await HandleScreenFrameRelay(client, msg);
                    break;
                case MessageType.ScreenSharePort:
                    await HandleScreenSharePort(client, msg);
                    break;
                case MessageType.RequestScreenShare:
                    await HandleRequestScreenShare(client, msg);
                    break;
                case MessageType.RemoteInputRelay:
                    await HandleRemoteInputRelay(client, msg);
                    break;
                case MessageType.StopScreenShare:
                    await HandleStopScreenShare(client, msg);
                    break;
                case MessageType.RemoteClipboardResult:
                    await HandleRemoteClipboardResult(client, msg);
                    break;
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
                case MessageType.FileTransferRequestRelay:
                    await HandleFileTransferRequestRelay(client, msg);
                    break;
                case MessageType.FileTransferResponseRelay:
                    await HandleFileTransferResponseRelay(client, msg);
                    break;
                case MessageType.AdminConnect:
                    await HandleAdminConnect(client, msg);
                    break;
                case MessageType.AdminReAuth:
                    await HandleAdminReAuth(client, msg);
                    break;
                case MessageType.AdminGetComputerList:
                    await SendComputerList(client);
                    break;
                case MessageType.AdminStartPrepaid:
                    await HandleStartPrepaid(client, msg);
                    break;
                case MessageType.AdminStartPostpaid:
                    await HandleStartPostpaid(client, msg);
                    break;
                case MessageType.AdminStopSession:
                    await HandleStopSession(client, msg);
                    break;
                case MessageType.AdminAddTimeCredit:
                    await HandleAddTimeCredit(client, msg);
                    break;
                case MessageType.AdminMarkTimeCreditPaid:
                    await HandleMarkTimeCreditPaid(client, msg);
                    break;
                case MessageType.AdminVoidTimeCredit:
                    await HandleVoidTimeCredit(client, msg);
                    break;
                case MessageType.AdminSettleGuestOnPayAll:
                    await HandleSettleGuestOnPayAll(client, msg);
                    break;
                case MessageType.AdminGetTimeCredits:
                    await HandleGetTimeCredits(client, msg);
                    break;
                case MessageType.AdminGetTimeCreditPresets:
                    await HandleGetTimeCreditPresets(client);
                    break;
                case MessageType.AdminSaveTimeCreditPresets:
                    await HandleSaveTimeCreditPresets(client, msg);
                    break;
                case MessageType.AdminMoveSession:
                    await HandleMoveSession(client, msg);
                    break;
                case MessageType.AdminChangePlayerCount:
                    await HandleChangePlayerCount(client, msg);
                    break;
                case MessageType.AdminResolveTimeCredit:
                    await HandleResolveTimeCredit(client, msg);
                    break;
                case MessageType.AdminResumeSession:
                    await HandleResumeSession(client, msg);
                    break;
                case MessageType.AdminLock:
                    await HandleLock(client, msg);
                    break;
                case MessageType.AdminSetLogoutDisallowed:
                    await HandleSetLogoutDisallowed(client, msg);
                    break;
                case MessageType.AdminUnlock:
                    await HandleUnlock(client, msg);
                    break;
                case MessageType.AdminReserve:
                    await HandleReserve(client, msg, true);
                    break;
                case MessageType.AdminUnreserve:
                    await HandleReserve(client, msg, false);
                    break;
                case MessageType.AdminMarkOutOfOrder:
                    await HandleMarkOutOfOrder(client, msg);
                    break;
                case MessageType.AdminUnmarkOutOfOrder:
                    await HandleUnmarkOutOfOrder(client, msg);
                    break;
                case MessageType.AdminSendMessage:
                    await HandleSendMessage(client, msg);
                    break;
                case MessageType.AdminBatchComputerCommand:
                    await HandleBatchComputerCommand(client, msg);
                    break;
                case MessageType.AdminBatchStartPrepaid:
                    await HandleBatchStartPrepaidSession(client, msg);
                    break;
                case MessageType.AdminBatchStartPostpaid:
                    await HandleBatchStartPostpaidSession(client, msg);
                    break;
                case MessageType.AdminBatchAddTimeCredit:
                    await HandleBatchAddTimeCredit(client, msg);
                    break;
                case MessageType.AdminGetMemberList:
                    await SendMemberList(client);
                    break;
                case MessageType.AdminGetMember:
                    await HandleGetMember(client, msg);
                    break;
                case MessageType.AdminGetOrCreateGuestMember:
                    await HandleGetOrCreateGuestMember(client, msg);
                    break;
                case MessageType.AdminAddMember:
                    await HandleAddMember(client, msg);
                    break;
                case MessageType.AdminUpdateMember:
                    await HandleUpdateMember(client, msg);
                    break;
                case MessageType.AdminDeleteMember:
                    await HandleDeleteMember(client, msg);
                    break;
                case MessageType.AdminAddBalance:
                    await HandleAddBalance(client, msg);
                    break;
                case MessageType.AdminWithdrawBalance:
                    await HandleWithdrawBalance(client, msg);
                    break;
                case MessageType.AdminAdjustMemberBalance:
                    await HandleAdjustMemberBalance(client, msg);
                    break;
                case MessageType.AdminSetMemberLocked:
                    await HandleSetMemberLocked(client, msg);
                    break;
                case MessageType.AdminBatchSetMemberLocked:
                    await HandleBatchSetMemberLocked(client, msg);
                    break;
                case MessageType.AdminResetPassword:
                    await HandleResetPassword(client, msg);
                    break;
                case MessageType.AdminSetNeedsProfile:
                    await HandleSetNeedsProfile(client, msg);
                    break;
                case MessageType.AdminSetUserGroup:
                    await HandleSetUserGroup(client, msg);
                    break;
                case MessageType.AdminAddMemberNote:
                    await HandleAddMemberNote(client, msg);
                    break;
                case MessageType.AdminGetMemberNotes:
                    await HandleGetMemberNotes(client, msg);
                    break;
                case MessageType.AdminClearMemberNotes:
                    await HandleClearMemberNotes(client, msg);
                    break;
                case MessageType.AdminGetProductList:
                    await SendProductList(client);
                    break;
                case MessageType.AdminGetStockReportHistory:
                    await SendStockReportHistory(client, msg);
                    break;
                case MessageType.AdminAdjustProductStock:
                    await HandleAdjustProductStock(client, msg);
                    break;
                case MessageType.AdminSubmitStockReport:
                    await HandleSubmitStockReport(client, msg);
                    break;
                case MessageType.AdminAddProduct:
                    await HandleAddProduct(client, msg);
                    break;
                case MessageType.AdminUpdateProduct:
                    await HandleUpdateProduct(client, msg);
                    break;
                case MessageType.AdminDeleteProduct:
                    await HandleDeleteProduct(client, msg);
                    break;
                case MessageType.AdminAddProductToSession:
                    await HandleAddProductToSession(client, msg);
                    break;
                case MessageType.AdminGetSessionProducts:
                    await HandleGetSessionProducts(client, msg);
                    break;
                case MessageType.AdminGetProductGroupList:
                    await SendProductGroupList(client);
                    break;
                case MessageType.AdminAddProductGroup:
                    await HandleAddProductGroup(client, msg);
                    break;
                case MessageType.AdminUpdateProductGroup:
                    await HandleUpdateProductGroup(client, msg);
                    break;
                case MessageType.AdminDeleteProductGroup:
                    await HandleDeleteProductGroup(client, msg);
                    break;
                case MessageType.AdminGetProductRequests:
                    await SendProductRequests(client);
                    break;
                case MessageType.AdminResolveRequest:
                    await HandleResolveRequest(client, msg, true);
                    break;
                case MessageType.AdminRejectRequest:
                    await HandleResolveRequest(client, msg, false);
                    break;
                case MessageType.AdminGetAppCategories:
                    await SendAppCategories(client);
                    break;
                case MessageType.AdminAddAppCategory:
                    await HandleAddAppCategory(client, msg);
                    break;
                case MessageType.AdminUpdateAppCategory:
                    await HandleUpdateAppCategory(client, msg);
                    break;
                case MessageType.AdminDeleteAppCategory:
                    await HandleDeleteAppCategory(client, msg);
                    break;
                case MessageType.AdminGetAppList:
                    await SendAppList(client);
                    break;
                case MessageType.AdminAddApp:
                    await HandleAddApp(client, msg);
                    break;
                case MessageType.AdminUpdateApp:
                    await HandleUpdateApp(client, msg);
                    break;
                case MessageType.AdminDeleteApp:
                    await HandleDeleteApp(client, msg);
                    break;
                case MessageType.AdminGetBookings:
                    await SendBookings(client);
                    break;
                case MessageType.AdminAddBooking:
                    await HandleAddBooking(client, msg);
                    break;
                case MessageType.AdminEditBooking:
                    await HandleEditBooking(client, msg);
                    break;
                case MessageType.AdminConfirmBooking:
                    await HandleBookingStatus(client, msg, Shared.Models.BookingStatus.Confirmed);
                    break;
                case MessageType.AdminMarkArrived:
                    await HandleBookingStatus(client, msg, Shared.Models.BookingStatus.Arrived);
                    break;
                case MessageType.AdminDeleteBooking:
                    await HandleDeleteBooking(client, msg);
                    break;
                case MessageType.AdminGetBookingLogs:
                    await HandleGetBookingLogs(client, msg);
                    break;
                case MessageType.AdminGetSecurityProfiles:
                    await HandleGetSecurityProfiles(client);
                    break;
                case MessageType.AdminSaveSecurityProfile:
                    await HandleSaveSecurityProfile(client, msg);
                    break;
                case MessageType.AdminDeleteSecurityProfile:
                    await HandleDeleteSecurityProfile(client, msg);
                    break;
                case MessageType.AdminGetPricingProfiles:
                    await HandleGetPricingProfiles(client);
                    break;
                case MessageType.AdminSavePricingProfile:
                    await HandleSavePricingProfile(client, msg);
                    break;
                case MessageType.AdminDeletePricingProfile:
                    await HandleDeletePricingProfile(client, msg);
                    break;
                case MessageType.AdminGetDailyCapRules:
                    await HandleGetDailyCapRules(client);
                    break;
                case MessageType.AdminSaveDailyCapRule:
                    await HandleSaveDailyCapRule(client, msg);
                    break;
                case MessageType.AdminDeleteDailyCapRule:
                    await HandleDeleteDailyCapRule(client, msg);
                    break;
                case MessageType.AdminGetEmployeeList:
                    await SendEmployeeList(client);
                    break;
                case MessageType.AdminAddEmployee:
                    await HandleAddEmployee(client, msg);
                    break;
                case MessageType.AdminUpdateEmployee:
                    await HandleUpdateEmployee(client, msg);
                    break;
                case MessageType.AdminGetEmployeeGroupList:
                    await SendEmployeeGroupList(client);
                    break;
                case MessageType.AdminAddEmployeeGroup:
                    await HandleAddEmployeeGroup(client, msg);
                    break;
                case MessageType.AdminUpdateEmployeeGroup:
                    await HandleUpdateEmployeeGroup(client, msg);
                    break;
                case MessageType.AdminDeleteEmployeeGroup:
                    await HandleDeleteEmployeeGroup(client, msg);
                    break;
                case MessageType.AdminAssignEmployeeGroup:
                    await HandleAssignEmployeeGroup(client, msg);
                    break;
                case MessageType.AdminGetUserGroupList:
                    await SendUserGroupList(client);
                    break;
                case MessageType.AdminAddUserGroup:
                    await HandleAddUserGroup(client, msg);
                    break;
                case MessageType.AdminUpdateUserGroup:
                    await HandleUpdateUserGroup(client, msg);
                    break;
                case MessageType.AdminDeleteUserGroup:
                    await HandleDeleteUserGroup(client, msg);
                    break;
                case MessageType.AdminGetRateList:
                    await SendRateList(client);
                    break;
                case MessageType.AdminGetTrafficStats:
                    await HandleGetTrafficStats(client);
                    break;
                case MessageType.AdminGetTrafficDelta:
                    {
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        int since = (int)dp.SinceId;
                        await SendTo(client, NetworkMessage.Create(MessageType.AdminTrafficDeltaResult,
                            _db.GetTrafficSnapshotsSince(since, 7)));
                        break;
                    }
                case MessageType.AdminGetLogs:
                    await HandleGetLogs(client);
                    break;
                case MessageType.AdminGetLogsDelta:
                    {
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        int since = (int)dp.SinceId;
                        await SendTo(client, NetworkMessage.Create(MessageType.AdminGetLogsDeltaResult,
                            _db.GetLogsSinceId(since, 24)));
                        break;
                    }
                case MessageType.AdminGetLogsRange:
                    {
                        dynamic dp = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
                        DateTime from = (DateTime)dp.From;
                        DateTime to = (DateTime)dp.To;
                        await SendTo(client, NetworkMessage.Create(MessageType.AdminGetLogsRangeResult,
                            _db.GetLogsInRange(from, to)));
                        break;
                    }
                case MessageType.AdminGetFinancial:
                    await HandleGetFinancial(client, msg);
                    break;
                case MessageType.AdminGetSettings:
                    await HandleGetSettings(client);
                    break;
                case MessageType.AdminUpdateSetting:
                    await HandleUpdateSetting(client, msg);
                    break;
                case MessageType.AdminGetUnpaidSessions:
                    await SendTo(client, NetworkMessage.Create(MessageType.AdminGetUnpaidSessionsResult, _db.GetUnpaidSessions()));
                    break;
                case MessageType.AdminGetMemberSessions:
                    await HandleGetMemberSessions(client, msg);
                    break;
                case MessageType.AdminGetMemberLogs:
                    await HandleGetMemberLogs(client, msg);
                    break;
                case MessageType.AdminGetPaymentMethods:
                    await SendTo(client, NetworkMessage.Create(MessageType.AdminGetPaymentMethodsResult, _db.GetPaymentMethods(includeHidden: true, isFullAccess: client.Employee?.IsFullAccess ?? false)));
                    break;
                case MessageType.AdminStartPrepaidPaid:
                    await HandleStartPrepaidPaid(client, msg);
                    break;
                case MessageType.AdminMarkSessionPaid:
                    await HandleMarkSessionPaid(client, msg);
                    break;
                case MessageType.AdminMarkSessionUnpaid:
                    await HandleMarkSessionUnpaid(client, msg);
                    break;
                case MessageType.AdminHideSession:
                    await HandleHideSession(client, msg);
                    break;
                case MessageType.AdminVoidSession:
                    await HandleVoidSession(client, msg);
                    break;
                case MessageType.AdminTransferDebt:
                    await HandleTransferDebt(client, msg);
                    break;
                case MessageType.AdminDismissDebtor:
                    await HandleDismissDebtor(client, msg);
                    break;
                case MessageType.AdminGetDismissedDebtorIds:
                    await SendTo(client, NetworkMessage.Create(MessageType.AdminGetDismissedDebtorIdsResult, _db.GetDismissedDebtorIds()));
                    break;
                case MessageType.AdminTransferGuestDebtToMember:
                    await HandleTransferGuestDebtToMember(client, msg);
                    break;
                case MessageType.AdminSetMaxDebt:
                    await HandleSetMaxDebt(client, msg);
                    break;
                case MessageType.AdminChangeUsername:
                    await HandleChangeUsername(client, msg);
                    break;
                case MessageType.AdminAddProductChargeToMember:
                    await HandleAddProductChargeToMember(client, msg);
                    break;
                case MessageType.AdminAddGuestSaleCart:
                    await HandleAddGuestSaleCart(client, msg);
                    break;
                case MessageType.AdminGetUserSession:
                    await HandleGetUserSession(client, msg);
                    break;
                case MessageType.AdminMarkProductPaid:
                    await HandleMarkProductPaid(client, msg);
                    break;
                case MessageType.AdminVoidProduct:
                    await HandleVoidProduct(client, msg);
                    break;
                case MessageType.AdminRefreshUserSession:
                    await HandleRefreshUserSession(client, msg);
                    break;
                case MessageType.AdminGetFinancialReport:
                    await HandleGetFinancialReport(client, msg);
                    break;
                case MessageType.AdminGetFinancialAdjustments:
                    await HandleGetFinancialAdjustments(client, msg);
                    break;
                case MessageType.AdminUpdateFinancialDatetime:
                    await HandleUpdateFinancialDate(client, msg);
                    break;
                case MessageType.AdminVoidBalanceTransaction:
                    await HandleVoidBalanceTransaction(client, msg);
                    break;
                case MessageType.AdminGetOfferPackages:
                    await HandleGetOfferPackages(client);
                    break;
                case MessageType.AdminAddOfferPackage:
                    await HandleAddOfferPackage(client, msg);
                    break;
                case MessageType.AdminUpdateOfferPackage:
                    await HandleUpdateOfferPackage(client, msg);
                    break;
                case MessageType.AdminDeleteOfferPackage:
                    await HandleDeleteOfferPackage(client, msg);
                    break;
                case MessageType.AdminAssignOfferToMember:
                    await HandleAssignOfferToMember(client, msg);
                    break;
                case MessageType.AdminGetMemberOffers:
                    await HandleGetMemberOffers(client, msg);
                    break;
                case MessageType.AdminVoidMemberOffer:
                    await HandleVoidMemberOffer(client, msg);
                    break;
                case MessageType.AdminMarkOfferPaid:
                    await HandleMarkOfferPaid(client, msg);
                    break;
                case MessageType.AdminGetGiftRequests:
                    await HandleGetGiftRequests(client);
                    break;
                case MessageType.AdminSubmitGiftRequest:
                    await HandleSubmitGiftRequest(client, msg);
                    break;
                case MessageType.AdminApproveGiftRequest:
                    await HandleApproveGiftRequest(client, msg);
                    break;
                case MessageType.AdminRejectGiftRequest:
                    await HandleRejectGiftRequest(client, msg);
                    break;
                case MessageType.AdminGetOfferAnalytics:
                    await HandleGetOfferAnalytics(client);
                    break;
                case MessageType.AdminGetGameWishes:
                    await HandleAdminGetGameWishes(client);
                    break;
                case MessageType.AdminDismissGameWish:
                    HandleAdminDismissGameWish(client, msg);
                    break;
                case MessageType.AdminGetClientBookingRequests:
                    await HandleAdminGetClientBookingRequests(client);
                    break;
                case MessageType.AdminSetLeaderboardOptOut:
                    HandleAdminSetLeaderboardOptOut(client, msg);
                    break;
                // ── News ──
                case MessageType.AdminGetNewsList:
                    await HandleGetNewsList(client);
                    break;
                case MessageType.AdminAddNews:
                    await HandleAddNews(client, msg);
                    break;
                case MessageType.AdminUpdateNews:
                    await HandleUpdateNews(client, msg);
                    break;
                case MessageType.AdminDeleteNews:
                    await HandleDeleteNews(client, msg);
                    break;
                case MessageType.ClientGetLeaderboard:
                    await HandleGetLeaderboard(client, msg);
                    break;
                // ── Expenses (Harcamalar) ──
                case MessageType.AdminGetExpenses:
                    await HandleGetExpenses(client, msg);
                    break;
                case MessageType.AdminAddExpense:
                    await HandleAddExpense(client, msg);
                    break;
                case MessageType.AdminUpdateExpense:
                    await HandleUpdateExpense(client, msg);
                    break;
                case MessageType.AdminVoidExpense:
                    await HandleVoidExpense(client, msg);
                    break;
                case MessageType.AdminDuplicateRecurringExpenses:
                    await HandleDuplicateRecurringExpenses(client, msg);
                    break;
                case MessageType.AdminGetExpenseCategories:
                    await HandleGetExpenseCategories(client);
                    break;
                case MessageType.AdminAddExpenseCategory:
                    await HandleAddExpenseCategory(client, msg);
                    break;
                case MessageType.AdminUpdateExpenseCategory:
                    await HandleUpdateExpenseCategory(client, msg);
                    break;
                case MessageType.AdminDeleteExpenseCategory:
                    await HandleDeleteExpenseCategory(client, msg);
                    break;

                // Refresh notifications are relayed to all admin clients
                case MessageType.AdminRefreshProducts:
                case MessageType.AdminRefreshApps:
                case MessageType.AdminRefreshChatAccent:
                    List<ConnectedClient> adminBroadcastSnapshot;
                    lock (_adminLock) { adminBroadcastSnapshot = new List<ConnectedClient>(_adminClients); }
                    foreach (var adminTarget in adminBroadcastSnapshot)
                        await SendTo(adminTarget, msg);
                    break;

                case MessageType.EmpHelpRequest:
                    await HandleHelpRequest(client, msg);
                    break;
                case MessageType.EmpMessageReply:
                    await HandleMessageReply(client, msg);
                    break;
                case MessageType.EmpCurrentApp:
                    await HandleCurrentlyPlaying(client, msg);
                    break;
                case MessageType.EmpRunningApps:
                    await HandleRunningAppsUpdate(client, msg);
                    break;

                case MessageType.AdminGetOnlineMembers:
                    await HandleGetOnlineMembers(client);
                    break;
                case MessageType.AdminGetMemberTransactions:
                    await HandleGetMemberTransactions(client, msg);
                    break;
                case MessageType.ClientGetMilestones:
                    await HandleGetMilestoneProgress(client, msg);
                    break;
                case MessageType.ClientSubmitGameWish:
                    await HandleSubmitGameWish(client, msg);
                    break;
                case MessageType.ClientSetLeaderboardOptOut:
                    HandleSetLeaderboardOptOut(client, msg);
                    break;
                case MessageType.ClientRequestClientBooking:
                    await HandleClientBookingRequest(client, msg);
                    break;
                case MessageType.AdminClientBookingDecision:
                    await HandleClientBookingDecision(client, msg);
                    break;
                case MessageType.ClientSetMemberAccentColor:
                    HandleSetMemberAccentColor(client, msg);
                    break;
                case MessageType.UpdateCheckRequest:
                    await HandleUpdateCheckRequest(client, msg);
                    break;
                case MessageType.UpdateFileRequest:
                    await HandleUpdateFileRequest(client, msg);
                    break;
                case MessageType.ModuleUpdated:
                    HandleModuleUpdated(client, msg);
                    break;
            }
        }
    }
}
