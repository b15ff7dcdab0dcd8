using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Client.Services;

/// <summary>
/// The kiosk's TLS connection to the server. Requests go out as NetworkHelper frames; everything
/// the server pushes is raised as an event from the receive loop's thread, so subscribers marshal
/// to the UI themselves.
/// </summary>
public partial class ClientService
{
    private TcpClient? _tcp;
    private Stream? _stream;
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Count 1 lets only one frame be written at a time on the shared stream.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private const string CommandPrefix = "__CMD__";

    public bool IsConnected { get; private set; }
    public int ComputerNumber { get; set; }

    public event Action? Disconnected;
    public event Action<bool, string?, SessionInfo?>? LoginResult;
    public event Action<FirstLoginInfo>? FirstLoginRequired;
    public event Action<bool, string, string>? EmployeeLoginResult;
    public event Action<SessionInfo>? SessionStarted;
    public event Action? SessionStopped;
    public event Action<int, int>? TimeUpdated;
    public event Action<decimal, decimal>? SessionCostUpdated;
    public event Action<string>? ComputerLocked;
    public event Action? ComputerUnlocked;
    public event Action<string>? MessageReceived;
    public event Action<string>? WarningReceived;
    public event Action? EnterAdminModeRequested;
    public event Action? ExitAdminModeRequested;
    public event Action<bool>? SecurityEnabledRequested;
    public event Action<int>? LaunchAppByIdRequested;
    public event Action<bool>? VoiceActiveChanged;
    public event Action<List<AppCategory>>? AppCategoryListReceived;
    public event Action<List<ClientApp>>? AppListReceived;
    public event Action<List<Product>>? ProductListReceived;
    public event Action<bool, string>? ProductRequestResult;
    public event Action<bool, decimal, string>? TransferBalanceResult;
    public event Action<decimal>? MemberBalanceRefreshed;
    public event Action<List<MemberOffer>>? MemberOfferListReceived;
    public event Action<string, DateTime, int, bool, DateTime>? BookingWarningReceived;
    public event Action<bool, string?, int>? BookingRequestResultReceived;
    public event Action<string>? EmpPanelSuccess;
    public event Action<string>? EmpPanelError;
    public event Action<SecurityProfile, bool>? SecurityProfileReceived;
    public event Action<ClientThemeConfig>? ClientThemeReceived;
    public event Action<BackgroundVideoChunk>? BackgroundImageChunkReceived;
    public event Action<BackgroundVideoChunk>? BackgroundVideoChunkReceived;
    public event Action<int, bool, string, string, string>? AppImageReceived;
    public event Action<List<NewsItem>>? NewsListReceived;
    public event Action<LeaderboardPayload>? LeaderboardDataReceived;
    public event Action<ClientFeatureFlags>? FeatureFlagsReceived;
    public event Action<string>? CurrencyUpdateReceived;
    public event Action<string>? LanguageUpdateReceived;
    public event Action<string>? CalendarUpdateReceived;
    public event Action<List<OnlineMemberInfo>>? OnlineMemberListReceived;
    public event Action<List<OnlineMemberInfo>>? MemberPlayingBroadcastReceived;
    public event Action<List<MemberTransactionItem>>? MemberTransactionListReceived;
    public event Action<MilestoneProgressInfo>? MilestoneProgressReceived;
    public event Action? OfflineReportAckReceived;
    public event Action<List<PersonalFileConfig>>? PersonalFilesConfigReceived;
    public event Action<string, bool, string?>? PersonalFileUploadCompleted;
    public event Action<(string name, long size, string checksum)>? PersonalFileDownloadBeginReceived;
    public event Action<PersonalFileChunk>? PersonalFileDownloadChunkReceived;
    /// <summary>
    /// The licence's expiry (UTC), sent by the server after the handshake; the kiosk keeps it for
    /// offline guest sessions.
    /// </summary>
    public event Action<DateTime>? LicenseExpiryReceived;
    public event Action<bool>? LogoutButtonStateReceived;
    public event Action? CloseRequested;
    public event Action<int, int, int>? DisplayModeReceived;
    public event Action<string, string>? AutoLoginReceived;
    public event Action? ForceUpdateRequested;
    /// <summary>
    /// Every file of an update is in the staging folder; the Updater can take over.
    /// </summary>
    public event Action? UpdateStaged;

    // =========================
    // DISCOVERY
    // =========================

    /// <summary>
    /// Broadcasts "Rennetor_DISCOVER" on UDP 7001 and takes the first "Rennetor_SERVER:name:port"
    /// reply; the host is the replying address. Null on timeout or any socket error.
    /// </summary>
    public async Task<(string host, int port)?> DiscoverAsync(int ms = 2500)
    {
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            var probe = Encoding.UTF8.GetBytes("Rennetor_DISCOVER");
            await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Broadcast, 7001));

            using var cts = new CancellationTokenSource(ms);
            var result = await udp.ReceiveAsync(cts.Token);
            var str = Encoding.UTF8.GetString(result.Buffer).Trim();
            if (str.StartsWith("Rennetor_SERVER:"))
            {
                var parts = str.Split(':');
                if (parts.Length >= 3 && int.TryParse(parts[2], out var p))
                    return (result.RemoteEndPoint.Address.ToString(), p);
            }
        }
        catch (Exception) { }
        return null;
    }

    // =========================
    // CONNECT / DISCONNECT
    // =========================

    /// <summary>
    /// Opens TLS to the server and sends the ClientConnect hello; the server answers with pushes
    /// only, so success means the hello went out. With no pinned thumbprint the server's
    /// certificate is trusted on first use and its SHA-256 thumbprint handed to onPinned; after
    /// that only a certificate with the pinned thumbprint is accepted.
    /// </summary>
    public async Task<bool> ConnectAsync(string host, int port, JArray? pendingReports,
        string? pinnedThumbprint, Action<string>? onPinned)
    {
        // The old loop's token is cancelled first, so closing its socket raises no Disconnected.
        _cts.Cancel();
        try { _tcp?.Close(); } catch { }
        IsConnected = false;

        try
        {
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(host, port);
            // Keep-alive: first probe after 30 s idle, then every 5 s.
            _tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            _tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            _tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);

            string? thumbprint = null;
            var sslStream = new SslStream(_tcp.GetStream(), false);
            await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost          = "rennetor-server",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateChainPolicy = new X509ChainPolicy
                {
                    RevocationMode              = X509RevocationMode.NoCheck,
                    VerificationFlags           = X509VerificationFlags.AllowUnknownCertificateAuthority,
                    DisableCertificateDownloads = true
                },
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // The server's certificate is self-signed, so only a missing certificate or a
                    // name other than rennetor-server is refused before the pin is checked.
                    if (cert == null || (errors & (SslPolicyErrors.RemoteCertificateNotAvailable
                                                 | SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
                        return false;
                    thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256);
                    return string.IsNullOrEmpty(pinnedThumbprint)
                        || string.Equals(thumbprint, pinnedThumbprint, StringComparison.OrdinalIgnoreCase);
                }
            });
            _stream = sslStream;
            if (string.IsNullOrEmpty(pinnedThumbprint) && thumbprint != null)
                onPinned?.Invoke(thumbprint);

            await NetworkHelper.SendMessageAsync(_stream,
                NetworkMessage.Create(MessageType.ClientConnect, BuildHello(pendingReports)));

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            IsConnected = true;
            _ = Task.Run(() => ReceiveLoop(token));
            return true;
        }
        catch (Exception)
        {
            try { _tcp?.Close(); } catch { }
            _tcp = null;
            _stream = null;
            return false;
        }
    }

    /// <summary>
    /// The hello names this PC and carries its network details and the offline-session reports
    /// under the keys the server's connect handler reads (OfflineSeconds, WasLogout); the kiosk's
    /// own report file writes ActualSeconds and LogoutRequested, which are mapped here.
    /// </summary>
    private JObject BuildHello(JArray? pendingReports)
    {
        var hello = new JObject
        {
            ["ComputerNumber"] = ComputerNumber,
            ["Hostname"]       = Environment.MachineName,
        };
        try
        {
            // The interface with an IPv4 gateway wins; otherwise the first one up with IPv4.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => (n, p: n.GetIPProperties()))
                .Where(x => x.p.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                .OrderByDescending(x => x.p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
                .FirstOrDefault();
            if (nic.n != null)
            {
                var v4 = nic.p.UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                var dns = nic.p.DnsAddresses.Where(d => d.AddressFamily == AddressFamily.InterNetwork).ToList();
                hello["CurrentIp"]        = v4.Address.ToString();
                hello["CurrentSubnet"]    = v4.IPv4Mask?.ToString() ?? "";
                hello["CurrentGateway"]   = nic.p.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "";
                hello["CurrentDns"]       = dns.ElementAtOrDefault(0)?.ToString() ?? "";
                hello["CurrentDns2"]      = dns.ElementAtOrDefault(1)?.ToString() ?? "";
                hello["CurrentInterface"] = nic.n.Name;
            }
        }
        catch { }

        if (pendingReports != null)
        {
            var reports = new JArray();
            foreach (var r in pendingReports.OfType<JObject>())
            {
                var report = new JObject();
                // Only present values are copied: the server casts every key it finds.
                void Copy(string to, params string[] from) { if (Field(r, from) is { } t) report[to] = t; }
                Copy("SessionId", "SessionId");
                Copy("OfflineSeconds", "OfflineSeconds", "ActualSeconds");
                Copy("WasLogout", "WasLogout", "LogoutRequested");
                Copy("EndTime", "EndTime");
                reports.Add(report);
            }
            hello["OfflineReports"] = reports;
        }
        return hello;
    }

    public void Disconnect()
    {
        // Cancelling first lets the receive loop skip raising Disconnected a second time.
        _cts.Cancel();
        IsConnected = false;
        try { _tcp?.Close(); } catch { }
        _tcp = null;
        _stream = null;
        Disconnected?.Invoke();
    }

    // =========================
    // SEND
    // =========================

    private async Task Send(NetworkMessage msg)
    {
        var stream = _stream;
        if (!IsConnected || stream == null) return;
        await _sendLock.WaitAsync();
        // A failed write is left to the receive loop, which sees the same broken stream and
        // reports the disconnect once.
        try   { await NetworkHelper.SendMessageAsync(stream, msg); }
        catch { }
        finally { _sendLock.Release(); }
    }

    private Task Send<T>(MessageType type, T payload) => Send(NetworkMessage.Create(type, payload));

    // ── Member login / session ──
    public Task LoginAsync(string username, string password)
        => Send(MessageType.LoginRequest, new { Username = username, Password = password });

    public Task SubmitFirstLoginAsync(int memberId, string fullName, string phone, string password,
        bool isPasswordReset, string? birthDate)
        => Send(MessageType.FirstLoginSetup, new
        {
            MemberId = memberId, FullName = fullName, Phone = phone, Password = password,
            IsPasswordReset = isPasswordReset, BirthDate = birthDate
        });

    public Task LogoutAsync() => Send(MessageType.LogoutRequest, new { });

    public Task AcceptRulesAsync(int memberId) => Send(MessageType.AcceptRules, new { MemberId = memberId });

    public Task SendMouseSpeedAsync(int speed) => Send(MessageType.UpdateMouseSpeed, new { Speed = speed });

    /// <summary>
    /// Tells the server about a session the kiosk started on its own while offline.
    /// </summary>
    public Task NotifyLocalSessionAsync(string? sessionType, int timeRemainingSeconds, int elapsedSeconds, DateTime sessionStart)
        => Send(MessageType.NotifyLocalSession, new
        {
            SessionType = sessionType, TimeRemainingSeconds = timeRemainingSeconds,
            ElapsedSeconds = elapsedSeconds, SessionStart = sessionStart.ToString("o")
        });

    public Task SendOfflineReportAsync(int sessionId, int offlineSeconds, bool wasLogout, string endTime)
        => Send(MessageType.OfflineSessionReport, new
        {
            SessionId = sessionId, OfflineSeconds = offlineSeconds, WasLogout = wasLogout, EndTime = endTime
        });

    public Task SendSafeShutdownAsync() => Send(MessageType.SafeShutdown, new { });

    public Task SendAdminModeAsync(bool isAdminMode) => Send(MessageType.ClientAdminMode, new { IsAdminMode = isAdminMode });

    // ── Employee panel ──
    public Task EmployeeLoginAsync(string username, string password)
        => Send(MessageType.EmployeeClientLogin, new { Username = username, Password = password });

    public Task EmpStartGuestSessionAsync(bool isPrepaid, int minutes)
        => Send(MessageType.EmpStartGuestSession, new { IsPrepaid = isPrepaid, Minutes = minutes });

    public Task EmpUnlockMemberAsync(string username) => Send(MessageType.EmpUnlockMember, new { Username = username });

    public Task EmpAdminLoginAsync(string username) => Send(MessageType.EmpAdminLogin, new { Username = username });

    // ── Products, wallet, offers ──
    public Task RequestProductListAsync() => Send(MessageType.GetProducts, new { });

    public Task RequestProductAsync(ProductRequest request) => Send(MessageType.RequestProduct, request);

    public Task RequestMemberBalanceAsync() => Send(MessageType.GetMemberBalance, new { });

    public Task TransferBalanceAsync(string password, string destUsername, decimal amount)
        => Send(MessageType.TransferBalance, new
        {
            Password = password, DestUsername = destUsername, Amount = amount
        });

    public Task RequestMemberOffersAsync(int memberId) => Send(MessageType.GetMemberOffers, new { MemberId = memberId });

    public Task SubmitGiftRequestAsync(int memberId, string destUsername, int offerPackageId)
        => Send(MessageType.SubmitGiftRequest, new
        {
            FromMemberId = memberId, ToUsername = destUsername, OfferPackageId = offerPackageId
        });

    // ── Theme and images ──
    public Task RequestBackgroundImageAsync(string fileName) => Send(MessageType.RequestBackgroundImage, new { FileName = fileName });

    public Task RequestBackgroundVideoAsync(string fileName) => Send(MessageType.RequestBackgroundVideo, new { FileName = fileName });

    public Task RequestAppImageAsync(int appId, bool sidebar) => Send(MessageType.GetAppImage, new { AppId = appId, Sidebar = sidebar });

    // ── Telemetry ──
    /// <summary>
    /// Launch and exit times use "yyyy-MM-dd HH:mm:ss", the text form the leaderboard's range
    /// query compares against.
    /// </summary>
    public Task ReportAppLaunchAsync(int memberId, string memberUsername, int appId, string appName)
        => Send(MessageType.ReportAppLaunch, new
        {
            MemberId = memberId, MemberUsername = memberUsername, AppId = appId, AppName = appName,
            LaunchTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });

    public Task ReportAppExitAsync(int memberId, int appId, int durationSeconds)
        => Send(MessageType.ReportAppExit, new
        {
            MemberId = memberId, AppId = appId, DurationSeconds = durationSeconds,
            ExitTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });

    public Task ReportRunningAppsAsync(List<string> apps) => Send(MessageType.RunningAppsUpdate, new { Apps = apps });

    // ── Community features ──
    public Task RequestLeaderboardAsync(LeaderboardPeriod period, int? appId)
        => Send(MessageType.GetLeaderboard, new { Period = (int)period, AppId = appId });

    public Task SetLeaderboardOptOutAsync(int memberId, bool optOut)
        => Send(MessageType.SetLeaderboardOptOut, new { MemberId = memberId, OptOut = optOut });

    public Task GetOnlineMembersAsync() => Send(MessageType.GetOnlineMembers, new { });

    public Task GetMemberTransactionsAsync(int memberId) => Send(MessageType.GetMemberTransactions, new { MemberId = memberId });

    public Task GetMilestoneProgressAsync(int memberId) => Send(MessageType.GetMilestoneProgress, new { MemberId = memberId });

    public Task SubmitGameWishAsync(int memberId, string memberName, string gameName, string? notes)
        => Send(MessageType.SubmitGameWish, new { MemberId = memberId, MemberName = memberName, GameName = gameName, Notes = notes });

    public Task SetAccentColorAsync(int memberId, string accentColor)
        => Send(MessageType.SetMemberAccentColor, new { MemberId = memberId, AccentColor = accentColor });

    public Task SendHelpRequestAsync(int computerNumber, string memberName, string? message)
        => Send(MessageType.HelpRequest, new { ComputerNumber = computerNumber, MemberName = memberName, Message = message });

    public Task SendMessageReplyAsync(int computerNumber, string memberName, string replyText)
        => Send(MessageType.MessageReply, new { ComputerNumber = computerNumber, MemberName = memberName, ReplyText = replyText });

    /// <summary>
    /// Computer numbers go out comma-separated and the times as round-trip text, as the booking
    /// handler parses them.
    /// </summary>
    public Task RequestBookingAsync(int memberId, string memberName, List<int> computerNumbers,
        DateTime start, DateTime end, string? notes)
        => Send(MessageType.ClientBookingRequest, new
        {
            MemberId = memberId, MemberName = memberName,
            ComputerNumbers = string.Join(",", computerNumbers),
            StartTime = start.ToString("o"), EndTime = end.ToString("o"), Notes = notes
        });

    // ── Personal files ──
    public Task SendPersonalFileUploadBeginAsync(string configName, long fileSize, string checksum)
        => Send(MessageType.PersonalFileUploadBegin, new { ConfigName = configName, FileSize = fileSize, Checksum = checksum });

    public Task SendPersonalFileUploadChunkAsync(PersonalFileChunk chunk) => Send(MessageType.PersonalFileUploadChunk, chunk);

    public Task RequestPersonalFileDownloadAsync(string configName)
        => Send(MessageType.PersonalFileDownloadRequest, new { ConfigName = configName });

    public Task NotifyPersonalFilesLogoutSyncCompleteAsync() => Send(MessageType.PersonalFilesLogoutSyncComplete, new { });

    // ── Voice ──
    public Task SendVoiceFrameToAdminAsync(string base64Pcm)
        => Send(MessageType.VoiceFrameToAdmin, new { ComputerNumber, Data = base64Pcm });

    // =========================
    // RECEIVE
    // =========================

    private async Task ReceiveLoop(CancellationToken ct)
    {
        // The loop reads from this copy, so a later connect that replaces the field does not
        // change which stream it reads.
        var stream = _stream;
        try
        {
            while (!ct.IsCancellationRequested && _tcp?.Connected == true)
            {
                var msg = await NetworkHelper.ReceiveMessageAsync(stream!);
                if (msg == null) break;
                // A fault in one handler is swallowed so a single bad message does not end the
                // connection.
                try { HandleMessage(msg); }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        finally
        {
            // Only an unrequested loss is reported here; Disconnect() and a new connect cancel
            // the token first.
            if (!ct.IsCancellationRequested)
            {
                IsConnected = false;
                Disconnected?.Invoke();
            }
        }
    }

    /// <summary>
    /// Routes one server message by Type. Several senders on the server use different key names
    /// for the same message, so object payloads are read by any of their names, ignoring case.
    /// </summary>
    private void HandleMessage(NetworkMessage msg)
    {
        switch (msg.Type)
        {
            case MessageType.LoginResponse:
                {
                    var o = Obj(msg);
                    bool ok = Bool(o, "Success");
                    LoginResult?.Invoke(ok, Str(o, "Message"), ok ? ToSession(o) : null);
                    break;
                }
            case MessageType.FirstLoginRequired:
                {
                    var o = Obj(msg);
                    FirstLoginRequired?.Invoke(new FirstLoginInfo
                    {
                        MemberId           = Int(o, "MemberId"),
                        Username           = Str(o, "Username") ?? "",
                        NeedsPasswordReset = Bool(o, "IsPasswordReset"),
                        NeedsProfileUpdate = Bool(o, "NeedsProfileUpdate")
                    });
                    break;
                }
            case MessageType.EmployeeClientLoginResponse:
                {
                    // On success the text is the employee's name; on failure it is the error.
                    var o = Obj(msg);
                    bool ok = Bool(o, "Success");
                    EmployeeLoginResult?.Invoke(ok, (ok ? Str(o, "EmployeeName") : Str(o, "Error", "Message")) ?? "",
                        Str(o, "Permissions") ?? "");
                    break;
                }
            case MessageType.SessionStarted:
                SessionStarted?.Invoke(ToSession(Obj(msg))); break;
            // An Admin's stop (StopSessionCore) tells the PC with StopSession.
            case MessageType.StopSession:
            case MessageType.SessionStopped:
                SessionStopped?.Invoke(); break;
            case MessageType.TimeUpdate:
                {
                    var o = Obj(msg);
                    TimeUpdated?.Invoke(Int(o, "TimeRemainingSeconds", "RemainingSeconds", "Seconds"),
                        Int(o, "ElapsedSeconds", "SecondsElapsed"));
                    break;
                }
            case MessageType.SessionCostUpdate:
                {
                    var o = Obj(msg);
                    SessionCostUpdated?.Invoke(Dec(o, "EstimatedNow"), Dec(o, "PriorSessionCost"));
                    break;
                }
            case MessageType.ComputerLocked:
            case MessageType.LockComputer:
                ComputerLocked?.Invoke(Text(msg, "Reason", "Status") ?? "locked"); break;
            case MessageType.ComputerUnlocked:
            case MessageType.UnlockComputer:
                ComputerUnlocked?.Invoke(); break;
            case MessageType.MessageReceived:
                HandleServerText(Text(msg, "Message", "Text", "Command", "Action") ?? ""); break;
            case MessageType.AppList:
                AppListReceived?.Invoke(msg.GetPayload<List<ClientApp>>() ?? new()); break;
            case MessageType.AppCategoryList:
                AppCategoryListReceived?.Invoke(msg.GetPayload<List<AppCategory>>() ?? new()); break;
            case MessageType.ProductList:
                ProductListReceived?.Invoke(msg.GetPayload<List<Product>>() ?? new()); break;
            case MessageType.ProductRequestResult:
                {
                    // The receipt ack carries Success = null, the staff decision "accepted".
                    var o = Obj(msg);
                    ProductRequestResult?.Invoke(Bool(o, "Success", "Accepted"), Str(o, "Message") ?? "");
                    break;
                }
            case MessageType.TransferBalanceResult:
                {
                    var o = Obj(msg);
                    TransferBalanceResult?.Invoke(Bool(o, "Success"), Dec(o, "NewBalance"), Str(o, "Message") ?? "");
                    break;
                }
            case MessageType.MemberBalanceResult:
                MemberBalanceRefreshed?.Invoke(Dec(Obj(msg), "Balance")); break;
            case MessageType.MemberOfferList:
                MemberOfferListReceived?.Invoke(msg.GetPayload<List<MemberOffer>>() ?? new()); break;
            case MessageType.BookingWarning:
                {
                    var o = Obj(msg);
                    BookingWarningReceived?.Invoke(Str(o, "CustomerName") ?? "",
                        Field(o, "StartTime")?.Value<DateTime>() ?? default, Int(o, "RemainingMinutes"),
                        Bool(o, "IsInProgress"), Field(o, "EndTime")?.Value<DateTime>() ?? default);
                    break;
                }
            case MessageType.ClientBookingDecision:
                {
                    var o = Obj(msg);
                    BookingRequestResultReceived?.Invoke(Bool(o, "Approved"), Str(o, "AdminNote"), Int(o, "RequestId"));
                    break;
                }
            case MessageType.Success:
                EmpPanelSuccess?.Invoke(Text(msg, "Message") ?? ""); break;
            case MessageType.Error:
                EmpPanelError?.Invoke(Text(msg, "Message", "Error") ?? ""); break;
            case MessageType.ApplySecurityProfile:
                {
                    // The connect push calls the flag Override, later pushes call it Enabled.
                    var o = Obj(msg);
                    SecurityProfileReceived?.Invoke(Field(o, "Profile")?.ToObject<SecurityProfile>(), Bool(o, "Enabled", "Override"));
                    break;
                }
            case MessageType.ApplyClientTheme:
                ClientThemeReceived?.Invoke(msg.GetPayload<ClientThemeConfig>()); break;
            case MessageType.BackgroundImageChunk:
                BackgroundImageChunkReceived?.Invoke(msg.GetPayload<BackgroundVideoChunk>()); break;
            case MessageType.BackgroundVideoChunk:
                BackgroundVideoChunkReceived?.Invoke(msg.GetPayload<BackgroundVideoChunk>()); break;
            case MessageType.AppImageData:
                {
                    var o = Obj(msg);
                    AppImageReceived?.Invoke(Int(o, "AppId"), Bool(o, "Sidebar"), Str(o, "Extension") ?? "",
                        Str(o, "Checksum") ?? "", Str(o, "Data") ?? "");
                    break;
                }
            case MessageType.NewsList:
                NewsListReceived?.Invoke(msg.GetPayload<List<NewsItem>>() ?? new()); break;
            case MessageType.LeaderboardData:
                LeaderboardDataReceived?.Invoke(msg.GetPayload<LeaderboardPayload>()); break;
            case MessageType.ClientFeatureFlagsUpdate:
                FeatureFlagsReceived?.Invoke(msg.GetPayload<ClientFeatureFlags>()); break;
            case MessageType.CurrencyUpdate:
                CurrencyUpdateReceived?.Invoke(msg.GetPayload<string>() ?? "IRT"); break;
            case MessageType.LanguageUpdate:
                LanguageUpdateReceived?.Invoke(msg.GetPayload<string>() ?? "en"); break;
            case MessageType.CalendarUpdate:
                CalendarUpdateReceived?.Invoke(msg.GetPayload<string>() ?? "Christian"); break;
            case MessageType.OnlineMemberList:
                OnlineMemberListReceived?.Invoke(msg.GetPayload<List<OnlineMemberInfo>>() ?? new()); break;
            case MessageType.MemberPlayingBroadcast:
                MemberPlayingBroadcastReceived?.Invoke(msg.GetPayload<List<OnlineMemberInfo>>() ?? new()); break;
            case MessageType.MemberTransactionList:
                MemberTransactionListReceived?.Invoke(msg.GetPayload<List<MemberTransactionItem>>() ?? new()); break;
            case MessageType.MilestoneProgressData:
                MilestoneProgressReceived?.Invoke(msg.GetPayload<MilestoneProgressInfo>()); break;
            case MessageType.OfflineReportAck:
                OfflineReportAckReceived?.Invoke(); break;
            case MessageType.TimeSync:
                {
                    // Only the kiosk handshake's time sync carries expiresAt, and only while the
                    // server holds a licence.
                    if (Str(Obj(msg), "expiresAt") is { } exp && DateTime.TryParse(exp,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAtUtc))
                        LicenseExpiryReceived?.Invoke(expiresAtUtc);
                    break;
                }
            case MessageType.PersonalFilesConfigSync:
                PersonalFilesConfigReceived?.Invoke(Field(Obj(msg), "configs")?.ToObject<List<PersonalFileConfig>>() ?? new()); break;
            case MessageType.PersonalFileUploadComplete:
                {
                    var o = Obj(msg);
                    PersonalFileUploadCompleted?.Invoke(Str(o, "ConfigName") ?? "", Bool(o, "Ok"), Str(o, "ErrorMessage"));
                    break;
                }
            case MessageType.PersonalFileDownloadBegin:
                {
                    // A size of 0 tells the caller there is nothing stored to restore.
                    var o = Obj(msg);
                    PersonalFileDownloadBeginReceived?.Invoke((Str(o, "ConfigName") ?? "",
                        Field(o, "FileSize")?.Value<long>() ?? 0L, Str(o, "Checksum") ?? ""));
                    break;
                }
            case MessageType.PersonalFileDownloadChunk:
                PersonalFileDownloadChunkReceived?.Invoke(msg.GetPayload<PersonalFileChunk>()); break;
            case MessageType.RequestVoiceChat:
                VoiceActiveChanged?.Invoke(true);
                VoiceChatRequested?.Invoke(Bool(Obj(msg), "RelayMode")); break;
            case MessageType.StopVoiceChat:
                VoiceActiveChanged?.Invoke(false); break;
            case MessageType.LogoutButtonUpdate:
                LogoutButtonStateReceived?.Invoke(Bool(Obj(msg), "HideLogout")); break;
            case MessageType.UpdateManifest:
                _ = HandleUpdateManifestAsync(msg); break;
            case MessageType.UpdateFileChunk:
                HandleUpdateFileChunk(msg); break;
            default:
                HandleRemoteSupport(msg); break;
        }
    }

    /// <summary>
    /// The senders of SessionStarted and LoginResponse name the same fields differently (SessionId
    /// or Id, MemberName or Name, TimeRemainingSeconds, RemainingSeconds or RemainingMinutes,
    /// SessionType, Type, BillingMode, PlanName or PackageName, ...); the first one present wins.
    /// </summary>
    private static SessionInfo ToSession(JObject? o)
    {
        string username = Str(o, "MemberUsername", "Username") ?? "";
        int remaining = Int(o, "TimeRemainingSeconds", "RemainingSeconds", "TimeRemainingSec");
        // Minutes are only sent for open-ended sessions, as -1, which stays -1.
        if (Field(o, "TimeRemainingSeconds", "RemainingSeconds", "TimeRemainingSec") == null
            && Field(o, "RemainingMinutes") is { } minutes)
            remaining = minutes.Value<int>() < 0 ? minutes.Value<int>() : minutes.Value<int>() * 60;
        // A whole Session object carries Type as its enum number.
        var type = Field(o, "SessionType", "Type", "BillingMode", "PlanName", "PackageName");
        string sessionType = type?.Type == JTokenType.Integer
            ? ((SessionType)type.Value<int>()).ToString()
            : (string?)type ?? "";

        return new SessionInfo
        {
            SessionId            = Int(o, "SessionId", "Id"),
            MemberId             = Int(o, "MemberId"),
            MemberName           = Str(o, "MemberName", "Name") ?? username,
            MemberUsername       = username,
            TimeRemainingSeconds = remaining,
            SessionType          = sessionType,
            RatePerHour          = Dec(o, "RatePerHour", "HourlyRate", "Rate"),
            MemberBalance        = Dec(o, "Balance"),
            MemberMaxDebt        = Dec(o, "MaxDebt"),
            AllowBalanceTransfer = Bool(o, "AllowBalanceTransfer"),
            LeaderboardOptOut    = Bool(o, "LeaderboardOptOut", "HideFromLeaderboard"),
            AccentColor          = Str(o, "AccentColor"),
            ShowRulesGate        = Bool(o, "RequireRulesAcceptance"),
            MouseSpeed           = Field(o, "MouseSpeed")?.Value<int>() ?? 10,
            IsGuest              = Bool(o, "IsGuest", "IsGuestSession"),
        };
    }

    // =========================
    // SERVER COMMANDS (__CMD__)
    // =========================

    /// <summary>
    /// Plain text is a staff message. "__CMD__" text is a remote command: the ones the view model
    /// handles become its events, the ones that need no UI are carried out here and answered.
    /// CLOSE, DISPLAYMODE:: (JSON width, height, refreshRate), AUTOLOGIN:: (JSON Username, Password,
    /// in either case) and FORCE_UPDATE need the WPF application, so they too become events.
    /// </summary>
    private void HandleServerText(string text)
    {
        if (!text.StartsWith(CommandPrefix))
        {
            MessageReceived?.Invoke(text);
            return;
        }
        string cmd = text[CommandPrefix.Length..];
        switch (cmd)
        {
            case "ENTERADMIN":
                EnterAdminModeRequested?.Invoke(); break;
            // "Security off" and "Security on" only lift and restore the restrictions; the session goes on.
            case "SEC_OFF":
                SecurityEnabledRequested?.Invoke(false); break;
            case "SEC_ON":
                SecurityEnabledRequested?.Invoke(true); break;
            case "SHUTDOWN":
                _ = ShutdownAsync("/s /t 0"); break;
            case "RESTART":
                _ = ShutdownAsync("/r /t 0"); break;
            case "TASKLIST":
            case "VERIFY":
                _ = SendProcessListAsync(); break;
            case "SCREENSHOT":
                _ = Task.Run(SendScreenshotAsync); break;
            case "CLOSE":
                CloseRequested?.Invoke(); break;
            case "FORCE_UPDATE":
                ForceUpdateRequested?.Invoke(); break;
            case var c when c.StartsWith("DISPLAYMODE::"):
                {
                    var o = JObject.Parse(c["DISPLAYMODE::".Length..]);
                    DisplayModeReceived?.Invoke(Int(o, "width"), Int(o, "height"), Int(o, "refreshRate"));
                    break;
                }
            case var c when c.StartsWith("AUTOLOGIN::"):
                {
                    var o = JObject.Parse(c["AUTOLOGIN::".Length..]);
                    AutoLoginReceived?.Invoke(Str(o, "Username") ?? "", Str(o, "Password") ?? "");
                    break;
                }
            case var c when c.StartsWith("WARN::"):
                WarningReceived?.Invoke(c["WARN::".Length..]); break;
            case var c when c.StartsWith("LAUNCHAPP::"):
                if (int.TryParse(c["LAUNCHAPP::".Length..], out int appId)) LaunchAppByIdRequested?.Invoke(appId);
                break;
            case var c when c.StartsWith("VOLUME::"):
                if (int.TryParse(c["VOLUME::".Length..], out int volume)) SetSystemVolume(volume);
                break;
            case var c when c.StartsWith("KILL::"):
                _ = KillProcessAsync(c["KILL::".Length..]); break;
            case var c when c.StartsWith("LAUNCH::"):
                _ = LaunchAsync(c["LAUNCH::".Length..]); break;
            case var c when c.StartsWith("VERIFYINSTALL::"):
                _ = VerifyInstallationsAsync(c["VERIFYINSTALL::".Length..]); break;
        }
    }

    private async Task ShutdownAsync(string arguments)
    {
        await SendSafeShutdownAsync();
        // A short pause lets the shutdown notice go out before Windows closes the connection.
        await Task.Delay(150);
        Process.Start("shutdown", arguments);
    }

    private Task SendProcessListAsync()
    {
        var names = Process.GetProcesses().Select(p => p.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return Send(MessageType.ProcessListData, new { ComputerNumber, Processes = names });
    }

    private Task KillProcessAsync(string name)
    {
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        int killed = 0;
        foreach (var p in Process.GetProcessesByName(name))
        {
            try { p.Kill(); killed++; } catch { }
        }
        return Send(MessageType.CommandResult, new
        {
            ComputerNumber, Command = "KILL", Success = killed > 0,
            Message = $"{killed} '{name}' process(es) ended."
        });
    }

    /// <summary>
    /// Format: path, then optionally "|WORKDIR|dir", then optionally "|PARAMS|arguments".
    /// </summary>
    private Task LaunchAsync(string spec)
    {
        string path = spec, workDir = "", arguments = "";
        int i = path.IndexOf("|PARAMS|", StringComparison.Ordinal);
        if (i >= 0) { arguments = path[(i + "|PARAMS|".Length)..]; path = path[..i]; }
        i = path.IndexOf("|WORKDIR|", StringComparison.Ordinal);
        if (i >= 0) { workDir = path[(i + "|WORKDIR|".Length)..]; path = path[..i]; }

        bool ok;
        string message;
        try
        {
            Process.Start(new ProcessStartInfo(path, arguments) { WorkingDirectory = workDir, UseShellExecute = true });
            ok = true;
            message = $"Started {path}";
        }
        catch (Exception ex) { ok = false; message = ex.Message; }
        return Send(MessageType.CommandResult, new { ComputerNumber, Command = "LAUNCH", Success = ok, Message = message });
    }

    /// <summary>
    /// The payload is a JSON list of { name, primary, alts }; alternates are separated by commas
    /// or line breaks. An app counts as installed when any local candidate file exists.
    /// </summary>
    private Task VerifyInstallationsAsync(string json)
    {
        var results = new Dictionary<string, bool>();
        foreach (var app in JArray.Parse(json).OfType<JObject>())
        {
            var candidates = new[] { (string?)app["primary"] ?? "" }
                .Concat(((string?)app["alts"] ?? "").Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(p => Environment.ExpandEnvironmentVariables(
                    p.Trim().Replace("%currentuser%", Environment.UserName, StringComparison.OrdinalIgnoreCase)));
            results[(string?)app["name"] ?? ""] = candidates
                .Any(p => p.Length > 0 && !p.StartsWith(@"\\", StringComparison.Ordinal) && File.Exists(p));
        }
        return Send(MessageType.VerifyInstallationsResult, new { ComputerNumber, Results = results });
    }

    private async Task SendScreenshotAsync()
    {
        var jpeg = CaptureScreenJpeg();
        if (jpeg != null)
            await Send(MessageType.ScreenshotData, new { ComputerNumber, ImageBase64 = Convert.ToBase64String(jpeg) });
    }

    // =========================
    // SELF-UPDATE
    // =========================

    private readonly object _updateLock = new();
    private readonly Dictionary<string, FileStream> _updateStreams = new();
    private string? _updateStagingDir;
    private int _updateFilesExpected;
    private int _updateFilesComplete;

    /// <summary>
    /// Asks for the client's update manifest. While a session runs on this PC the server answers
    /// with an empty one and sends FORCE_UPDATE when the session ends.
    /// </summary>
    public Task CheckForUpdateAsync() => Send(MessageType.UpdateCheckRequest, new { AppType = "client" });

    /// <summary>
    /// Files that are missing from the app folder or differ from it are requested into a fresh
    /// staging folder (AppPaths.StagingFor("Client"), where the Updater looks); nothing happens
    /// when every file already matches.
    /// </summary>
    private async Task HandleUpdateManifestAsync(NetworkMessage msg)
    {
        try
        {
            string appRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)) + Path.DirectorySeparatorChar;
            var needed = new List<string>();
            foreach (var f in (Field(Obj(msg), "Files") as JArray ?? new JArray()).OfType<JObject>())
            {
                string rel = Str(f, "RelPath") ?? "";
                string local = Path.GetFullPath(Path.Combine(appRoot, rel.Replace('/', Path.DirectorySeparatorChar)));
                // Only files inside the application folder are updated.
                if (!local.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) continue;
                if (!File.Exists(local) || FileChecksum(local) != Str(f, "Checksum")) needed.Add(rel);
            }
            if (needed.Count == 0) return;

            string staging = Rennetor.Shared.Helpers.AppPaths.StagingFor("Client");
            lock (_updateLock)
            {
                foreach (var fs in _updateStreams.Values) fs.Dispose();
                _updateStreams.Clear();
                Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                _updateStagingDir = staging;
                _updateFilesExpected = needed.Count;
                _updateFilesComplete = 0;
            }
            await Send(MessageType.UpdateFileRequest, new { AppType = "client", Files = needed });
        }
        catch { }
    }

    /// <summary>
    /// Chunks arrive in order per file; the last chunk of the last expected file raises
    /// UpdateStaged.
    /// </summary>
    private void HandleUpdateFileChunk(NetworkMessage msg)
    {
        var o = Obj(msg);
        string rel = Str(o, "RelPath") ?? "";
        int index = Int(o, "ChunkIndex"), total = Int(o, "TotalChunks");
        bool staged = false;
        lock (_updateLock)
        {
            if (_updateStagingDir == null) return;
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_updateStagingDir)) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
            if (index == 0)
            {
                if (_updateStreams.Remove(rel, out var earlier)) earlier.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                _updateStreams[rel] = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            if (!_updateStreams.TryGetValue(rel, out var stream)) return;
            stream.Write(Convert.FromBase64String(Str(o, "Data") ?? ""));
            if (index == total - 1)
            {
                stream.Dispose();
                _updateStreams.Remove(rel);
                staged = ++_updateFilesComplete >= _updateFilesExpected;
                if (staged) _updateStagingDir = null;
            }
        }
        if (staged) UpdateStaged?.Invoke();
    }

    private static string FileChecksum(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // =========================
    // PAYLOAD READING
    // =========================

    private static readonly JsonSerializerSettings _readSettings = new() { DateParseHandling = DateParseHandling.None };

    private static JToken? Parse(NetworkMessage msg)
        => JsonConvert.DeserializeObject<JToken>(msg.Payload, _readSettings);

    private static JObject? Obj(NetworkMessage msg) => Parse(msg) as JObject;

    /// <summary>
    /// A payload that is a bare JSON string is taken as is; otherwise the first named field.
    /// </summary>
    private static string? Text(NetworkMessage msg, params string[] keys)
    {
        var t = Parse(msg);
        return t?.Type == JTokenType.String ? (string?)t : Str(t as JObject, keys);
    }

    /// <summary>
    /// The first of the named fields that is present and not null, ignoring case.
    /// </summary>
    private static JToken? Field(JObject? o, params string[] keys)
    {
        if (o == null) return null;
        foreach (var k in keys)
        {
            var t = o.GetValue(k, StringComparison.OrdinalIgnoreCase);
            if (t != null && t.Type != JTokenType.Null) return t;
        }
        return null;
    }

    private static string? Str(JObject? o, params string[] keys) => (string?)Field(o, keys);
    private static int Int(JObject? o, params string[] keys) => Field(o, keys)?.Value<int>() ?? 0;
    private static decimal Dec(JObject? o, params string[] keys) => Field(o, keys)?.Value<decimal>() ?? 0m;
    private static bool Bool(JObject? o, params string[] keys) => Field(o, keys)?.Value<bool>() ?? false;

    // =========================
    // WINDOWS: mouse, volume, screen
    // =========================

    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

    /// <summary>
    /// Speed 1–20 (Windows default 10); applied for this logon only (SPIF_SENDCHANGE, no ini write).
    /// </summary>
    public static void SetMouseSpeed(int speed)
    {
        const uint SPI_SETMOUSESPEED = 0x0071, SPIF_SENDCHANGE = 0x02;
        try { SystemParametersInfo(SPI_SETMOUSESPEED, 0, (IntPtr)speed, SPIF_SENDCHANGE); }
        catch { }
    }

    /// <summary>
    /// Sets the default playback device's master volume, 0–100, through Core Audio.
    /// </summary>
    public static void SetSystemVolume(int percent)
    {
        try
        {
            var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumeratorCom();
            // eRender = 0, eMultimedia = 1; CLSCTX_ALL = 23.
            Marshal.ThrowExceptionForHR(enumerator.GetDefaultAudioEndpoint(0, 1, out var device));
            var iid = typeof(IAudioEndpointVolume).GUID;
            Marshal.ThrowExceptionForHR(device.Activate(ref iid, 23, IntPtr.Zero, out var activated));
            var context = Guid.Empty;
            ((IAudioEndpointVolume)activated).SetMasterVolumeLevelScalar(percent / 100f, ref context);
        }
        catch { }
    }

    [ComImport, Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
    private class MMDeviceEnumeratorCom { }

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMMDeviceEnumerator
    {
        int EnumAudioEndpoints(int dataFlow, int stateMask, out IntPtr devices);
        int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice endpoint);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMMDevice
    {
        int Activate(ref Guid iid, int clsCtx, IntPtr activationParams, [MarshalAs(UnmanagedType.IUnknown)] out object iface);
    }

    [ComImport, Guid("5CDF2C82-841E-4546-9722-0CF74078229A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioEndpointVolume
    {
        int RegisterControlChangeNotify(IntPtr notify);
        int UnregisterControlChangeNotify(IntPtr notify);
        int GetChannelCount(out uint count);
        int SetMasterVolumeLevel(float levelDb, ref Guid eventContext);
        int SetMasterVolumeLevelScalar(float level, ref Guid eventContext);
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dst, int x, int y, int cx, int cy, IntPtr src, int x1, int y1, uint rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdiplus.dll")] private static extern int GdiplusStartup(out IntPtr token, ref GdiplusStartupInput input, IntPtr output);
    [DllImport("gdiplus.dll")] private static extern void GdiplusShutdown(IntPtr token);
    [DllImport("gdiplus.dll")] private static extern int GdipCreateBitmapFromHBITMAP(IntPtr hbm, IntPtr hpal, out IntPtr bitmap);
    [DllImport("gdiplus.dll")] private static extern int GdipSaveImageToFile(IntPtr image, [MarshalAs(UnmanagedType.LPWStr)] string filename, ref Guid encoder, IntPtr encoderParams);
    [DllImport("gdiplus.dll")] private static extern int GdipDisposeImage(IntPtr image);

    [StructLayout(LayoutKind.Sequential)]
    private struct GdiplusStartupInput
    {
        public uint GdiplusVersion;
        public IntPtr DebugEventCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }

    /// <summary>
    /// Copies the primary screen with GDI and encodes it as JPEG with GDI+ (the Admin saves the
    /// bytes as a .jpg). Null when anything fails.
    /// </summary>
    private static byte[]? CaptureScreenJpeg()
    {
        const uint SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
        var jpegEncoder = new Guid("557CF401-1A04-11D3-9A73-0000F81EF32E");
        var file = Path.Combine(Path.GetTempPath(), $"rennetor_screen_{Guid.NewGuid():N}.jpg");
        IntPtr screen = IntPtr.Zero, memDc = IntPtr.Zero, bitmap = IntPtr.Zero, old = IntPtr.Zero;
        IntPtr token = IntPtr.Zero, image = IntPtr.Zero;
        try
        {
            int width = GetSystemMetrics(0), height = GetSystemMetrics(1);   // SM_CXSCREEN, SM_CYSCREEN
            screen = GetDC(IntPtr.Zero);
            memDc  = CreateCompatibleDC(screen);
            bitmap = CreateCompatibleBitmap(screen, width, height);
            old    = SelectObject(memDc, bitmap);
            BitBlt(memDc, 0, 0, width, height, screen, 0, 0, SRCCOPY | CAPTUREBLT);
            SelectObject(memDc, old);
            old = IntPtr.Zero;

            var input = new GdiplusStartupInput { GdiplusVersion = 1 };
            if (GdiplusStartup(out token, ref input, IntPtr.Zero) != 0) return null;
            if (GdipCreateBitmapFromHBITMAP(bitmap, IntPtr.Zero, out image) != 0) return null;
            if (GdipSaveImageToFile(image, file, ref jpegEncoder, IntPtr.Zero) != 0) return null;
            return File.ReadAllBytes(file);
        }
        catch { return null; }
        finally
        {
            try
            {
                if (image != IntPtr.Zero) GdipDisposeImage(image);
                if (token != IntPtr.Zero) GdiplusShutdown(token);
                if (old != IntPtr.Zero) SelectObject(memDc, old);
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memDc != IntPtr.Zero) DeleteDC(memDc);
                if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
                File.Delete(file);
            }
            catch { }
        }
    }
}
