/*
 * Keeps the admin client's link to the server: it finds the server by a UDP broadcast, holds the
 * TCP client and stream, and exposes one event per kind of server message. Update checks and
 * re-authentication are request/reply pairs: the request is sent, and the caller awaits a
 * TaskCompletionSource kept in a field until a reply or a timeout resolves it. ReceiveLoop reads
 * messages one at a time and passes each to HandleMessage. Disconnect and the end of that loop
 * both clear IsConnected and raise Disconnected; cancelling first keeps the loop from raising it a
 * second time.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Rennetor.Shared.Network.MessageType;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    /// <summary>
    /// Set to null by Disconnect; ReceiveLoop tests it on every pass, so nulling it also stops the
    /// loop.
    /// </summary>
    private TcpClient? _tcp;
    private Stream? _stream;
    private string? _updateStagingDir;
    private int _updateFilesExpected;
    private int _updateFilesComplete;
    /// <summary>
    /// Holds the pending update check; CheckForUpdateAsync replaces it on each call and chains the
    /// older task to the newer one.
    /// </summary>
    private TaskCompletionSource<bool>? _updateCheckTcs;
    /// <summary>
    /// Each new check cancels the previous timer, so only the latest check has its own 8-second
    /// timeout.
    /// </summary>
    private CancellationTokenSource? _updateTimeoutCts;
    public event Action<string>? UpdateStatusChanged;
    public event Action<int>? UpdateDownloadProgress;
    /// <summary>
    /// Set under the send lock just before the re-auth request is written, so a reply that arrives
    /// right after the send can still find the pending task.
    /// </summary>
    private TaskCompletionSource<bool>? _reauthTcs;

    /// <summary>
    /// Cleared both by Disconnect and by ReceiveLoop when the connection ends without a cancel.
    /// </summary>
    public bool IsConnected { get; private set; }
    public Employee? CurrentEmployee { get; private set; }
    public bool CanManageGroups { get; private set; }

    internal static void ConnLog(string msg)
    {
        // Writes one line per call, with a millisecond time and the message separated by a tab;
        // any failure to create the folder or append is ignored, so logging can never break the
        // caller.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_connLogPath)!); File.AppendAllText(_connLogPath, $"{DateTime.Now:HH:mm:ss.fff}\t{msg}\n"); }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns null on timeout, on any socket error, or when the first reply received doesn't
    /// match, because a single datagram is read and no retry follows.
    /// </summary>
    public async Task<(string host, int port)?> DiscoverServerAsync(int ms = 2500)
    {
        try
        {
            using var udp = new UdpClient { EnableBroadcast = true };
            // Sent to the limited broadcast address on port 7001, so only servers on the local
            // network segment can answer.
            var _target = new IPEndPoint(IPAddress.Broadcast, 7001);
            var reply = Encoding.UTF8.GetBytes("Rennetor_DISCOVER");
            await udp.SendAsync(reply, reply.Length, _target);

            using var cts = new CancellationTokenSource(ms);
            // When the token fires after ms milliseconds (2500 by default), ReceiveAsync throws;
            // the catch below turns that into null.
            var result = await udp.ReceiveAsync(cts.Token);
            var str = Encoding.UTF8.GetString(result.Buffer).Trim();
            if (str.StartsWith("Rennetor_SERVER:"))
            {
                // The reply must look like prefix:name:port. For example, "Rennetor_SERVER:x:7000"
                // gives port 7000, and the host is taken from the sender's address, not from the
                // text.
                var _parts = str.Split(':');
                if (_parts.Length >= 3 && int.TryParse(_parts[2], out var p))
                    return (result.RemoteEndPoint.Address.ToString(), p);
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Raised by ReAuthAsync with the exception's message when the send fails or the 10-second wait
    /// runs out.
    /// </summary>
    public event Action<string>? Error;
    /// <summary>
    /// Can be raised on a background thread when ReceiveLoop ends, not only from Disconnect on the
    /// caller's thread.
    /// </summary>
    public event Action? Disconnected;
    public event Action<string>? ForceDisconnectedReceived;
    public event Action<List<Computer>>? ComputerListReceived;
    public event Action<Computer>? ComputerStatusChanged;
    public event Action<List<Member>>? MemberListReceived;
    public event Action<Member>? MemberUpdated;
    public event Action<Member>? MemberAddedFull;
    public event Action<int>? MemberDeleted;
    public event Action<List<MemberNote>>? MemberNoteListReceived;
    public event Action<List<Rate>>? RateListReceived;
    public event Action<List<Product>>? ProductListReceived;
    public event Action<int, int>? ProductStockUpdated;
    public event Action<List<ProductGroup>>? ProductGroupListReceived;
    public event Action<List<StockReportEntry>>? StockReportHistoryReceived;
    public event Action<List<StockReportEntry>>? StockReportSubmitResultReceived;
    public event Action<List<SessionProduct>>? SessionProductListReceived;
    public event Action<List<ProductRequest>>? ProductRequestListReceived;
    public event Action<ProductRequest>? ProductRequestArrived;
    public event Action<List<Booking>>? BookingListReceived;
    public event Action<List<BookingLogEntry>>? BookingLogListReceived;
    public event Action<Booking>? BookingReminderReceived;
    public event Action<List<Employee>>? EmployeeListReceived;
    public event Action<List<UserGroup>>? UserGroupListReceived;
    public event Action<List<AppCategory>>? AppCategoryListReceived;
    public event Action<List<ClientApp>>? AppListReceived;
    public event Action<List<ClientApp>>? ClientAppListReceived;
    public event Action<List<TrafficSnapshot>>? TrafficStatsReceived;
    public event Action<List<Session>>? UnpaidSessionListReceived;
    public event Action<List<ActivityLog>>? ActivityLogListReceived;
    public event Action<List<ActivityLog>>? ActivityLogRangeReceived;
    public event Action<JObject>? SessionEndedNotifyReceived;
    public event Action<List<int>>? DismissedDebtorListReceived;
    public event Action<int, int>? GuestIdentitySwapped;
    public event Action<int, string>? ScreenshotReceived;
    public event Action<object>? FinancialSummaryReceived;
    public event Action<List<Session>>? MemberSessionListReceived;
    public event Action<List<PaymentMethod>>? PaymentMethodListReceived;
    public event Action<List<ActivityLog>>? MemberLogListReceived;
    public event Action<FinancialReportPayload>? FinancialReportDataReceived;
    public event Action<FinancialReportPayload>? FinancialAdjustmentsReceived;
    public event Action<int, List<string>>? ProcessListReceived;
    public event Action<int, string, bool, string>? CommandResultReceived;
    
    // Verify installations result event
    public event Action<int, Dictionary<string, bool>>? VerifyInstallationsResultReceived;

    // Global toast notification
    public event Action<string>? SuccessMessage;
    
    /// <summary>
    /// When true, <see cref="SuccessMessage"/> won't fire the toast.
    /// </summary>
    public bool MuteSuccessToasts { get; set; }

    public bool SuppressScreenshotPopup { get; set; }
    
    public event Action<string>? ErrorMessage;



    public event Action<string>? MemberAdded;
    public event Action<UserSession>? UserSessionReceived;
    

    // Package / offer events
    public event Action<List<OfferPackage>>? OfferPackageListReceived;
    public event Action<List<MemberOffer>>? MemberOfferListReceived;
    public event Action<List<MemberTimeCredit>>? TimeCreditListReceived;
    public event Action<List<TimeCreditPreset>>? TimeCreditPresetListReceived;
    public event Action<List<GiftRequest>>? GiftRequestListReceived;
    public event Action<GiftRequest>? GiftRequestNotify;
    public event Action<OfferAnalyticsSummary>? OfferAnalyticsReceived;
    public event Action<LeaderboardPayload>? LeaderboardReportReceived;
    public event Action<Employee>? EmployeeProfileReceived;
    public event Action<int>? SafeShutdownReceived;
    public event Action<string>? ScreenFrameReceived;
    public event Action<string, int, int>? ScreenSharePortReceived;
    public event Action<string>? RemoteClipboardReceived;
    public event Action<string, int, int>? VoiceChatPortReceived;
    public event Action<string>? VoiceFrameReceived;
    public event Action? VoiceStopped;


    // File Manager events
    public event Action<string, int, int, string>? FileTransferPortReceived;
    public event Action<int, FileTransferEnvelope>? FileTransferResponseReceived;
    public event Action<int>? FileTransferSessionReadyReceived;
    /// <summary>Member's running debt crossed the configured warning amount.</summary>
    public event Action<int, decimal, int?>? GuestDebtWarning;
    /// <summary>Batch of debt warnings.</summary>
    public event Action<List<(int memberId, decimal debt)>>? BatchGuestDebtWarning;
    public event Action<int, string, string>? HelpRequestReceived;
    public event Action<int, string, string>? MessageReplyReceived;
    public event Action<GameWishInfo>? GameWishReceived;
    public event Action<ClientBookingRequestInfo>? ClientBookingRequestReceived;
    public event Action<List<GameWishInfo>>? GameWishListReceived;
    public event Action<List<ClientBookingRequestInfo>>? ClientBookingRequestListReceived;
    public event Action<List<PricingProfile>>? PricingProfileListReceived;
    public event Action<List<DailyCapRule>>? DailyCapRuleListReceived;
    public event Action<string>? CurrencyReceived;
    public event Action<string>? LanguageReceived;
    public event Action<string>? CalendarSystemReceived;
    public event Action<Dictionary<string, string>>? SettingsListReceived;

    /// <summary>Asks the server whether the admin client needs an update.</summary>
    public Task<bool> CheckForUpdateAsync()
    {
        // RunContinuationsAsynchronously makes whoever sets the result return at once, instead of
        // running the awaiting caller's code inline.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the most recent check is tracked; starting a second check replaces this field, so a
        // reply resolves the newer task and the older one takes the same result from it.
        var previous = _updateCheckTcs;
        _updateCheckTcs = tcs;
        if (previous != null)
            _ = tcs.Task.ContinueWith(t => previous.TrySetResult(t.IsCompletedSuccessfully && t.Result));
        UpdateStatusChanged?.Invoke("Checking for updates...");
        // The send runs in the background so the method returns the task at once; a send failure
        // resolves it to false right away.
        _ = Task.Run(async () =>
        {
            try { await Send(NetworkMessage.Create(UpdateCheckRequest, new { AppType = "admin" })); }
            catch (Exception) { tcs.TrySetResult(false); }
        });
        // 8-second deadline so the UI doesn't hang if the server doesn't reply.
        _updateTimeoutCts?.Cancel();
        _updateTimeoutCts = new CancellationTokenSource();
        var timeout = _updateTimeoutCts.Token;
        // The continuation is skipped when the token is cancelled, so a newer check stops this
        // timer from ending the newer task. TrySetResult does nothing if a reply already resolved
        // it; for example, a reply after 3 s wins and the timer at 8 s has no effect.
        _ = Task.Delay(TimeSpan.FromSeconds(8), timeout).ContinueWith(t =>
        {
            if (!t.IsCanceled) tcs.TrySetResult(false);
        }, TaskContinuationOptions.NotOnCanceled);
        return tcs.Task;
    }

    public async Task<bool> ReAuthAsync(string username, string password)
    {
        // A closed connection yields false without raising Error.
        if (!IsConnected || _stream == null) return false;
        try
        {
            // The lock keeps this write from interleaving with other messages on the shared
            // stream.
            await _sendLock.WaitAsync();
            TaskCompletionSource<bool> tcs;
            try
            {
                tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _reauthTcs = tcs;
                await NetworkHelper.SendMessageAsync(_stream, NetworkMessage.Create(AdminReAuth, new { Username = username, Password = password }));
            }
            finally { _sendLock.Release(); }
            // The lock is already released here, so other sends can go on while this waits. After
            // 10 seconds WaitAsync throws a TimeoutException, which the catch turns into false.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception ex)
        {
            // Clears the pending task so a late reply has nothing to resolve.
            _reauthTcs = null;
            Error?.Invoke(ex.Message);
            return false;
        }
    }
    // =========================
    // DISCONNECT
    // =========================

    public void Disconnect()
    {
        // Cancelling first means a ReceiveLoop running on this source's token sees the cancel in
        // its finally block and does not raise Disconnected again.
        _cts.Cancel();
        IsConnected = false;
        // Close errors are ignored, so the state below is always reset and Disconnected always
        // fires.
        try { _tcp?.Close(); } catch { }
        _tcp = null;
        _stream = null;
        Disconnected?.Invoke();
    }

    // =========================
    // RECEIVE
    // =========================

    private async Task ReceiveLoop(CancellationToken ct)
    {
        var stream = _stream;   // capture once — avoids null-deref if Disconnect() nulls _stream mid-loop
        try
        {
            while (!ct.IsCancellationRequested && _tcp?.Connected == true)
            {
                var msg = await NetworkHelper.ReceiveMessageAsync(stream!);
                // A null message ends the loop as a normal close; the finally block then reports
                // the disconnect.
                if (msg == null) break;
                // Each message is handled on this loop's thread in arrival order, so a slow
                // handler delays the messages behind it.
                try { HandleMessage(msg); }
                catch (Exception) { /* handler fault — keep connection alive */ }
            }
        }
        catch (Exception) { /* stream read fault — connection loss is handled below */ }
        finally
        {
            // The disconnect is reported here only when the loop ended by itself (closed stream,
            // read error, or a lost TCP link), not when it was cancelled.
            if (!ct.IsCancellationRequested)
            {
                IsConnected = false;
                Disconnected?.Invoke();
            }
        }
    }

}
