/*
 * Enumerates the message kinds passed between client, server and admin sides, as the direction
 * notes on some members show: requests, replies, notices and chunked binary transfers. No member
 * is given an explicit value, so the 377 members take the default int values 0 through 376 in
 * declaration order. A member's value depends only on its position, so inserting, removing or
 * reordering a member renumbers every member after it. Any two programs that store or exchange
 * these values as numbers must share the same member order for a value to map to the same name.
 */
namespace Rennetor.Shared.Network;

/// <summary>
/// All message types used in communication between admin and client
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Numbering starts here at 0, so ClientDisconnect is 1, LoginRequest is 2 and ClientHeartbeat
    /// is 4; each member is one more than the member above it, and comment lines and blank lines
    /// are not counted.
    /// </summary>
    ClientConnect,
    ClientDisconnect,
    LoginRequest,
    LogoutRequest,
    ClientHeartbeat,
    FirstLoginSetup,
    RequestProduct,           // Client: member requests a product from inventory
    /// <summary>
    /// EmployeeClientLogin is 7, while EmployeeClientLoginResponse further down is 134, so no fixed
    /// offset links a request value to the value of its reply.
    /// </summary>
    EmployeeClientLogin, // Client→MemberServer: Employee scans QR on login screen
    RequestBackgroundVideo,   // Client→Admin: request background video
    RequestBackgroundImage,   // Client→Admin: request background image
    AdminConnect,
    AdminReAuth,
    AdminDisconnect,
    GetComputerList,
    GetSessionList,
    GetMemberList,
    GetMember,
    GetOrCreateGuestMember,
    MemberData,
    StartPrepaidSession,
    StartPostpaidSession,
    StartMemberSession,
    AdminLoginUser,
    StopSession,
    ExtendSession,
    MoveSession,
    ChangePlayerCount,
    ResolveTimeCredit,
    ResumeSession,
    LockComputer,
    UnlockComputer,
    ReserveComputer,
    UnreserveComputer,
    MarkOutOfOrder,
    UnmarkOutOfOrder,
    BatchComputerCommand,
    BatchStartPrepaidSession,
    BatchStartPostpaidSession,
    AddMember,
    UpdateMember,
    DeleteMember,
    AddBalance,
    WithdrawBalance,
    SetMemberLocked,
    ResetMemberPassword,
    SetMemberNeedsProfileUpdate,
    SetMemberUserGroup,
    AddMemberNote,
    GetMemberNotes,
    ClearMemberNotes,
    GetReports,
    SendMessage,
    GetRates,
    UpdateRate,
    GetProducts,
    AddProduct,
    UpdateProduct,
    DeleteProduct,
    AdjustProductStock,
    SubmitStockReport,
    AddProductToSession,
    GetSessionProducts,
    GetProductGroups,
    AddProductGroup,
    UpdateProductGroup,
    DeleteProductGroup,
    AcceptProductRequest,
    DeclineProductRequest,
    GetProductRequests,
    GetBookings,
    AddBooking,
    EditBooking,
    UpdateBooking,
    CancelBooking,
    ReleaseBooking,
    DeleteBooking,
    GetBookingLogs,
    BookingLogList,
    GetEmployees,
    AddEmployee,
    UpdateEmployee,
    GetUserGroups,
    AddUserGroup,
    UpdateUserGroup,
    DeleteUserGroup,
    GetAppCategories,
    AddAppCategory,
    UpdateAppCategory,
    DeleteAppCategory,
    GetApps,
    AddApp,
    UpdateApp,
    DeleteApp,
    GetOffers,
    AddOffer,
    UpdateOffer,
    DeleteOffer,
    GetTrafficStats,
    GetActivityLogs,
    GetFinancialSummary,
    GetSettings,
    UpdateSetting,
    GetUnpaidSessions,
    MarkSessionPaid,
    MarkSessionUnpaid,
    VoidSession,
    TransferDebtToMember,
    SetMemberMaxDebt,
    ChangeUsername,
    GetMemberSessions,
    GetMemberLogs,
    GetPaymentMethods,
    GetActivityLogsSince,
    GetTrafficStatsSince,
    StartPrepaidPaid,
    GetUserSession,
    MarkProductPaid,
    VoidProduct,
    GetFinancialReport,
    GetOfferPackages,
    AddOfferPackage,
    UpdateOfferPackage,
    DeleteOfferPackage,
    AssignOfferToMember,
    GetMemberOffers,
    VoidMemberOffer,
    MarkOfferPaid,
    GetGiftRequests,
    SubmitGiftRequest,
    ApproveGiftRequest,
    RejectGiftRequest,
    GetOfferAnalytics,
    /// <summary>
    /// LoginResponse is 132, which is 130 above LoginRequest at 2; a reply kind's value cannot be
    /// derived from its request kind's value.
    /// </summary>
    LoginResponse,
    FirstLoginRequired,
    EmployeeClientLoginResponse,
    SessionStarted,
    SessionStopped,
    TimeUpdate,
    SessionCostUpdate,
    ComputerLocked,
    ComputerUnlocked,
    ForceReconnect,
    MessageReceived,
    ForceLogout,
    AppList,
    ScreenshotData,
    ProductRequestResult,
    ApplyClientTheme,          // Server → Client: apply theme JSON blob
    /// <summary>
    /// BackgroundVideoChunk is 148 and BackgroundImageChunk is 149; they pair by name with
    /// RequestBackgroundVideo (8) and RequestBackgroundImage (9) from earlier in the list.
    /// </summary>
    BackgroundVideoChunk,      // Server → Client: binary video chunk via BinaryPayload
    BackgroundImageChunk,      // Server → Client: binary image chunk via BinaryPayload
    AdminConnectResponse,
    AdminReAuthResponse,
    ComputerList,
    SessionList,
    MemberList,
    MemberNoteList,
    ComputerStatusChanged,
    SessionStartedNotify,
    SessionStoppedNotify,
    SessionEndedNotify,
    MemberLoginNotify,
    ReportData,
    RateList,
    UnpaidSessionList,
    ProductList,
    ProductGroupList,
    GetStockReportHistory,
    StockReportHistory,
    StockReportSubmitResult,
    SessionProductList,
    ProductRequestList,
    ProductRequestNotify,
    BookingList,
    BookingReminder,
    EmployeeList,
    UserGroupList,
    AppCategoryList,
    ClientAppList,
    OfferList,
    TrafficStats,
    ActivityLogList,
    FinancialSummary,
    SettingsList,
    UserSessionData,
    OfferPackageList,
    MemberOfferList,
    GiftRequestList,
    GiftRequestNotify,
    OfferAnalyticsData,
    MemberSessionList,
    MemberLogList,
    FinancialReportData,
    PaymentMethodList,
    ProcessListData,
    CommandResult,
    Error,
    Success,
    EmployeeProfile,
    EmployeeHashList,
    OfflineSessionReport,
    BookingWarning,
    EmpStartGuestSession,
    EmpUnlockMember,
    EmpAdminLogin,
    UpdateMouseSpeed,
    ClientNetworkStatus,
    TransferBalance,
    TransferBalanceResult,
    GetMemberBalance,
    MemberBalanceResult,
    AddProductChargeToMember,
    /// <summary>
    /// This member holds value 211; removing it would lower every later member by one, for example
    /// DuplicateDeviceId from 376 to 375.
    /// </summary>
    _ReservedRequestWolSession,
    AddGuestSaleCart,
    ClientAdminMode,
    TimeSync,
    NotifyLocalSession,
    SafeShutdown,
    GetEmployeeGroups,
    AddEmployeeGroup,
    UpdateEmployeeGroup,
    DeleteEmployeeGroup,
    AssignEmployeeGroup,
    EmployeeGroupList,
    /// <summary>
    /// RequestScreenShare is 223, and the screen share, voice chat and file transfer members below
    /// run consecutively from here to FileTransferResponse at 241.
    /// </summary>
    RequestScreenShare,       // Admin → Member: talep et
    StartScreenShare,          // Member → Admin: onayladı, görsel bağlantı hazır
    StopScreenShare,           // Her iki yön: oturumu sonlandır
    ScreenFrame,
    RemoteInput,
    ScreenSharePort,           // Server → Admin: member'in dinlediği dedicated TCP port numarası
    RemoteClipboardResult,     // Client → Server (→ Admin): clipboard okuma sonucu
    RequestVoiceChat,         // Admin → Client: talep et (MessageBox sor)
    StartVoiceChat,           // Client → Admin/Server: onayladı, UDP bağlantı hazır
    StopVoiceChat,            // Her iki yön: oturumu sonlandır
    VoiceChatPort,            // Server → Client+Admin: UDP port bilgisi
    VoiceFrameToAdmin,
    VoiceFrameToClient,
    RequestFileTransferSession,
    StartFileTransferSession,
    StopFileTransferSession,
    FileTransferPort,
    FileTransferRequest,
    FileTransferResponse,
    GetSecurityProfiles,
    SaveSecurityProfile,
    DeleteSecurityProfile,
    SecurityProfileList,
    ApplySecurityProfile,
    GetPricingProfiles,
    SavePricingProfile,
    DeletePricingProfile,
    PricingProfileList,
    GetDailyCapRules,
    SaveDailyCapRule,
    DeleteDailyCapRule,
    DailyCapRuleList,
    RefreshUserSession,
    HideSession,
    GuestDebtWarning,
    BatchGuestDebtWarning,
    BatchAddTimeCredit,
    GetAppImage,
    AppImageData,
    ReportAppLaunch,
    ReportAppExit,
    ReportBlockedProcess,
    GetNewsList,
    AddNews,
    UpdateNews,
    DeleteNews,
    NewsList,
    GetLeaderboard,
    LeaderboardData,
    ClientFeatureFlagsUpdate,
    AdminForceDisconnected,
    CurrencyUpdate,
    LanguageUpdate,
    CalendarUpdate,
    AddTimeCredit,
    MarkTimeCreditPaid,
    VoidTimeCredit,
    GetTimeCredits,
    TimeCreditList,
    GetTimeCreditPresets,
    TimeCreditPresetList,
    SaveTimeCreditPresets,
    GetMemberOfferLogs,
    MemberOfferLogList,
    DismissDebtor,
    GetDismissedDebtors,
    DismissedDebtorList,
    TransferGuestDebtToMember,
    GuestIdentitySwapped,
    VerifyInstallationsResult,
    /// <summary>
    /// HelpRequest is 293, and RunningAppsUpdate, four members later, is 297.
    /// </summary>
    HelpRequest,           // Client → Admin: ayak işareti talebi
    HelpRequestAlert,      // Server → Admin: canlı bildirim
    CurrentlyPlaying,      // Client → Server: mevcut oyun başladı
    MemberPlayingBroadcast,// Server → Admin+Client: aktif oyun değişti
    RunningAppsUpdate,     // Client → Server: arka plan uygulama listesi

    /// <summary>
    /// The blank line above does not reset numbering, so GetOnlineMembers is 298, one past
    /// RunningAppsUpdate.
    /// </summary>
    GetOnlineMembers,
    OnlineMemberList,
    GetMemberTransactions,
    MemberTransactionList,
    GetMilestoneProgress,
    MilestoneProgressData,
    SubmitGameWish,
    GameWishAlert,
    GetGameWishes,
    GameWishList,
    DismissGameWish,
    SetLeaderboardOptOut,
    AdminSetLeaderboardOptOut,
    ClientBookingRequest,         // Client → Server: rezervasyon talebi
    ClientBookingRequestAlert,    // Server → Admin: yeni istek
    ClientBookingDecision,        // Server → Client: admin onay/red bilgisi
    ClientBookingResult,          // Server → Client: anlık istek sonucu (hata/bilgi)
    GetClientBookingRequests,     // Admin → Server: istekleri listele
    ClientBookingRequestList,
    SetMemberAccentColor,
    AllowedAccentColorsUpdate,
    AcceptRules,
    MessageReply,
    MessageReplyAlert,
    UpdateCheckRequest,
    UpdateManifest,
    UpdateFileRequest,
    UpdateFileChunk,
    PersonalFilesConfigSync,
    PersonalFileUploadBegin,
    PersonalFileUploadChunk,
    PersonalFileUploadComplete,
    PersonalFileDownloadRequest,
    PersonalFileDownloadBegin,
    PersonalFileDownloadChunk,
    PersonalFilesLogoutSyncComplete,
    OfflineReportAck,
    FileTransferSessionReady,
    GetActivityLogsInRange,
    ProductStockUpdate,
    ActivityLogRangeList,
    ModuleUpdated,
    BatchSetMemberLocked,
    MemberAddedFull,
    MemberDeleted,
    GetFinancialAdjustments,
    FinancialAdjustmentsList,
    UpdateFinancialDate,
    VoidBalanceTransaction,
    SettleGuestOnPayAll,
    AdjustMemberBalance,
    SetLogoutDisallowed,
    LogoutButtonUpdate,
    GetExpenses,
    ExpenseList,
    AddExpense,
    UpdateExpense,
    VoidExpense,
    DuplicateRecurringExpenses,
    GetExpenseCategories,
    ExpenseCategoryList,
    AddExpenseCategory,
    UpdateExpenseCategory,
    DeleteExpenseCategory,
    UpdateFinancialPaymentMethod,
    RollbackSessionTimer,
    RollbackEndedSession,
    RollbackPreviewRequest,
    /// <summary>
    /// RollbackPreviewResult is 366, the last value before the comment-marked group below.
    /// </summary>
    RollbackPreviewResult,
    // Replies the Admin dispatcher consumes without raising an event
    UpdateFileResponse,
    SliceResponse,
    LogFilesResponse,
    ExportInstallerResult,
    BuildAndUploadInstallerResult,
    CheckForUpdatesResult,
    // Server: admin refresh notices relayed to every admin; duplicate device id notice to admins
    AdminRefreshProducts,
    AdminRefreshApps,
    AdminRefreshChatAccent,
    /// <summary>
    /// DuplicateDeviceId is the last member, at 376; C# allows the trailing comma, and appending
    /// new members after it leaves every existing value unchanged, unlike inserting them mid-list.
    /// </summary>
    DuplicateDeviceId,
}
