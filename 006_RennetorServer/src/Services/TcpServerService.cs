using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Rennetor.Server.Data;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<string, ConnectedClient> _clients = new();
    private readonly List<ConnectedClient> _adminClients = new();
    private readonly object _adminLock = new();
    private readonly DatabaseService _db;
    private readonly SessionService _sessionService;
    private readonly LicenseService? _license;
    private readonly UpdateService _updateSvc;
    private readonly List<Computer> _computers = new();
    private readonly object _computersLock = new();
    private readonly List<ProductRequest> _pendingRequests = new();
    private readonly object _requestLock = new();

    public event Action<string>? LogMessage;
    public event Action<Computer>? ComputerStatusChanged;
    public event Action<int>? ProductStockChanged;

    private TcpListener? _listener;
    private Task? _acceptLoopTask;
    private System.Threading.Timer? _offerScheduleTimer;
    private readonly X509Certificate2 _serverCert;
    private readonly ConcurrentDictionary<int, PendingWolInfo> _pendingWolSessions = new();

    // Delayed-offline tracking timers, keyed by computer number.
    private readonly ConcurrentDictionary<int, System.Threading.Timer> _offlineTimers = new();

    // PCs that should receive a client self-update once their running session ends.
    // Key = computer number.
    private readonly ConcurrentDictionary<int, byte> _deferredClientUpdates = new();

    // Per-PC: JSON of the game the user is currently playing (empty = not playing / launcher only).
    private readonly ConcurrentDictionary<int, string> _currentlyPlaying = new();

    // --- Leaderboard caching ---
    // Cache keyed by (period, dayOfWeek ?? -1).
    private readonly ConcurrentDictionary<(LeaderboardPeriod, int?), (DateTime At, LeaderboardPayload Data)>
        _leaderboardCache = new();

    // --- Remote screen-share session tracking ---
    // Key: computerNumber being shared  Value: admin ConnectedClient watching
    private readonly ConcurrentDictionary<int, ConnectedClient> _screenShareWatchers = new();
    // --- Remote voice-chat session tracking ---
    private readonly ConcurrentDictionary<int, ConnectedClient> _voiceWatchers = new();
    // --- Remote file-transfer tracking ---
    // Key: computer number  Value: admin ConnectedClient that initiated the transfer
    private readonly ConcurrentDictionary<int, ConnectedClient> _fileTransferWatchers = new();
    // Key: computer number  Value: download token (consumed on FileDownloadRequest)
    private readonly ConcurrentDictionary<int, string> _fileTransferTokens = new();
    // --- Raw "__CMD__" command tracking ---
    // Key: computer number  Value: admin ConnectedClient that sent the PC its last command
    private readonly ConcurrentDictionary<int, ConnectedClient> _commandWatchers = new();

    // 393,216 bytes raw → exactly 512 KB once Base64-encoded.
    private const int BackgroundVideoChunkSize = 393_216; // 393 KB
    /// <summary>
    /// Same raw size as the video chunks, so each Base64-encoded image chunk is also exactly 512 KB
    /// (393,216 / 3 × 4 = 524,288).
    /// </summary>
    private const int BackgroundImageChunkSize = 393_216; // 393 KB

    public TcpServerService(DatabaseService db, SessionService sessionService, LicenseService? license = null)
    {
        _db = db;
        _sessionService = sessionService;
        _license = license;
        _serverCert = TlsCertificateService.GetOrCreateServerCertificate();

        string dataBase = System.IO.Path.Combine(Rennetor.Shared.Helpers.AppPaths.Server, "Data");
        System.IO.Directory.CreateDirectory(dataBase);
        _updateSvc = new UpdateService(System.IO.Path.Combine(dataBase, "update_checksums.json"));

        // Load ALL computers into memory and apply their device type settings
        var deviceTypeDefs = _db.GetDeviceTypeDefinitions();
        // Profiles are looked up once per distinct device type, not once per computer.
        var typePricingProfiles = deviceTypeDefs
            .Select(d => d.DeviceTypeInt).Distinct()
            .ToDictionary(dt => dt, dt => _db.GetPricingProfileForDeviceType(dt));
        lock (_computersLock)
        {
            _computers.AddRange(_db.GetComputers());
            foreach (var c in _computers)
            {
                // Computers whose device type has no definition keep the name, player limits and
                // HasClient values loaded from the database.
                var def = deviceTypeDefs.Find(d => d.DeviceTypeInt == (int)c.DeviceType);
                if (def != null)
                {
                    c.DeviceTypeName = def.Name;
                    c.MinPlayers = def.MinPlayers;
                    c.MaxPlayers = def.MaxPlayers;
                    c.HasClient = def.HasClient;
                }
                // If no profile was found for this device type, tp is null and the extra-player
                // rate falls back to zero.
                typePricingProfiles.TryGetValue((int)c.DeviceType, out var tp);
                c.ExtraPlayerCostPerHour = tp?.ExtraPlayerRatePerHour ?? 0m;
            }

            // Disabled devices are left untouched. A device without client software never connects
            // itself, so it is marked connected and idle here.
            foreach (var c in _computers.Where(c => !c.IsDisabled))
            {
                // Devices without client software are immediately available.
                if (!c.HasClient)
                {
                    c.IsConnected = true;
                    c.Status = ComputerStatus.Free;
                    c.IdleSince = DateTime.Now;
                }
            }
        }

        // Ensure every PC has a guest membership row.
        _db.EnsureAllGuestMembers(_computers.Select(c => (c.Number, c.Name)));

        // Wire up session events
        _sessionService.TimeUpdated += OnTimeUpdated;
        _sessionService.SessionExpired += OnSessionExpired;
        _sessionService.SessionForceEnded += OnSessionForceEnded;
        _sessionService.OfferSessionAutoSwitched += OnOfferSessionAutoSwitched;
        _sessionService.DiagLog += Log;
        _sessionService.CostRecalcDue += PushCostForComputer;

        // Resume any sessions that were open when the server last shut down.
        RestoreActiveSessionsAfterRestart();
    }

    /// <summary>
    /// Loads any sessions that were open when the server last stopped back into the session service
    /// and reconnects them to their in-memory <see cref="Computer"/> objects.
    /// </summary>
    private void RestoreActiveSessionsAfterRestart()
    {
        var openSessions = _db.GetOpenSessions();
        foreach (var dbSession in openSessions)
        {
            Computer? matchedComputer;
            lock (_computersLock)
            {
                matchedComputer = FindById(dbSession.ComputerId);
            }
            // Open sessions whose computer is no longer in the list are skipped and stay open in
            // the database.
            if (matchedComputer == null) continue;

            // The session's own stored profile is preferred. The device type's current profile is
            // used only when the session has none.
            var profile = dbSession.PricingProfileId.HasValue
                ? _db.GetPricingProfile(dbSession.PricingProfileId.Value)
                : _db.GetPricingProfileForDeviceType((int)matchedComputer.DeviceType);

            _sessionService.RestoreSession(dbSession, profile, (int)matchedComputer.DeviceType);
            ApplySession(matchedComputer, dbSession);
            Log($"Resumed session #{dbSession.Id} on PC-{dbSession.ComputerNumber:D2} after restart (started {dbSession.StartTime:HH:mm:ss})");
        }
    }

    public void Start(int port = 7000)
    {
        // A new token source is created on every Start, because Stop cancels the previous one and
        // it cannot be reused.
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Any, port);
        _listener.Start();
        Log($"Server started on port {port}");
        _acceptLoopTask = Task.Run(async () =>
        {
            try { await AcceptLoop(_cts.Token); }
            catch (OperationCanceledException) { /* normal shutdown — cancellation token fired */ }
            catch (Exception) { }
        });
        // The first tick comes one minute after Start, then every minute after that. Exceptions
        // are swallowed so the timer keeps running.
        _offerScheduleTimer = new System.Threading.Timer(
            _ => { try { RunOfferSchedule(); } catch (Exception) { } },
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void Stop()
    {
        // The offer timer is disposed before cancelling the token and stopping the listener, so no
        // schedule run starts during shutdown.
        _offerScheduleTimer?.Dispose();
        _offerScheduleTimer = null;
        _cts.Cancel();
        _listener?.Stop();
        foreach (var client in _clients.Values)
        {
            // Only the send lock and the TCP connection are closed here. Each client's read loop
            // then ends and goes through its own HandleDisconnect.
            try { client.SendLock.Dispose(); client.TcpClient.Close(); } catch { }
        }
        Log("Server stopped");
    }

    // ====================================================================
    //  Proactive cost push (CostRecalcDue)
    //
    //  Recalculates the live cost estimate for a PC, sends SessionCostUpdate to it
    //  and refreshes the in-memory model for the admins.
    // ====================================================================

    private void PushCostForComputer(int computerId)
    {
        var active = _sessionService.GetActiveSession(computerId);
        if (active == null) return;
        try
        {
            // Compute time cost (no offer balance — same as the regular estimate).
            decimal timeCost;
            if (active.Profile != null)
            {
                decimal bal = 0, day = 0, cap = 0;
                // A DeviceTypeInt below zero skips the member lookups. Balance, daily spend and
                // cap then stay at zero for the pricing call.
                if (active.Session.MemberId.HasValue && active.DeviceTypeInt >= 0)
                {
                    var m = _db.GetMemberById(active.Session.MemberId.Value);
                    bal = m?.Balance ?? 0;
                    day = _db.GetMemberDailySpend(active.Session.MemberId.Value, active.DeviceTypeInt);
                    cap = _db.GetDailyCapAmount(active.DeviceTypeInt);
                }
                var r = PricingEngine.Calculate(
                    active.Profile, active.TrueStart, DateTime.Now,
                    active.Session.PlayerCount, bal, day, cap,
                    _db.GetSetting("Currency", "IRT"));
                // Only the start fee, time cost and extra-player cost are summed here. No offer
                // balance is applied, which matches the regular estimate.
                timeCost = r.StartFee + r.TimeCost + r.ExtraPlayerCost;
            }
            else
            {
                // Flat-rate fallback when the session has no pricing profile. For example, 5,400 s
                // at a rate of 20,000 per hour gives 5,400 × 20,000 / 3,600 = 30,000.
                var elapsedSec = (int)(DateTime.Now - active.TrueStart).TotalSeconds;
                timeCost = elapsedSec * active.Session.RatePerHour / 3600m;
            }

            var products    = _db.GetSessionProductsCost(active.Session.Id);
            var estimatedNow = timeCost + products;
            var priorOutstanding = active.PriorUserSessionCost;

            var msg = NetworkMessage.Create(MessageType.SessionCostUpdate,
                new { EstimatedNow = estimatedNow, PriorSessionCost = priorOutstanding });
            SendToPCById(computerId, msg);

            // Update in-memory model and broadcast to admins so the
            // ControlPanel picks up the fresh baseline.
            int adminNum = -1; Computer? upPcRef = null;
            // The lock only covers the model update. Events and admin notifications are raised
            // after it is released, so handlers never run while _computersLock is held.
            lock (_computersLock)
            {
                var pc = FindById(computerId);
                if (pc != null)
                {
                    pc.CurrentEstimatedCost = estimatedNow;
                    pc.OutstandingCost      = priorOutstanding;
                    adminNum  = pc.Number;
                    upPcRef   = pc;
                }
            }
            if (upPcRef != null) ComputerStatusChanged?.Invoke(upPcRef);
            if (adminNum >= 0) NotifyAdmins(adminNum);
        }
        catch { /* never crash the server for a recalc miss */ }
    }

    // ====================================================================
    //  Scheduled offers (recurring renewals + birthday offers)
    //
    //  Two slots per day: 09:00 and 21:00.  Each birthday package is
    //  assigned at most once per member per day.
    //
    //  Schedule slot is tracked in the SETTINGS table under the key
    //  "OfferScheduleLastSlot" with value "yyyy-MM-dd-HH" (e.g.
    //  "2025-04-21-09").
    // ====================================================================

    private void RunOfferSchedule()
    {
        try
        {
            var now = DateTime.Now;
            // Two slots per day: 09:00 (morning) and 21:00 (evening).
            // The schedule key embeds both the date and the slot hour so that each
            // window fires exactly once per day.
            string slotKey;
            // Hours 21 to 23 map to the evening slot and hours 9 to 20 to the morning slot. Before
            // 09:00 nothing fires, so a restart at 02:00 does not repeat yesterday's 21:00 slot.
            if (now.Hour >= 21) slotKey = $"{now:yyyy-MM-dd}-21";
            else if (now.Hour >= 9) slotKey = $"{now:yyyy-MM-dd}-09";
            else return; // Not yet time for any slot

            var lastSlot = _db.GetSetting("OfferScheduleLastSlot", "");
            // The timer ticks every minute, so this comparison is what keeps each slot to a single
            // run. A server that was down at 09:00 still runs the morning slot on the first tick
            // after it comes back, as long as that is before 21:00.
            if (lastSlot == slotKey) return; // Already fired this slot

            // The slot is marked as fired before any work is done. If the renewals or birthday
            // grants throw partway through, the catch below logs the error and the slot is not
            // retried until the next key.
            _db.SetSetting("OfferScheduleLastSlot", slotKey);

            // ── Recurring offer renewals ──
            var dueForRenewal = _db.GetOffersDueForRenewal();
            foreach (var offer in dueForRenewal)
            {
                // The renewal flag is cleared before the new assignment is attempted. A renewal
                // that is skipped because of the active-offer limit is therefore dropped, not
                // retried on the next slot.
                _db.ClearMemberOfferRenewal(offer.Id);
                int renewed = _db.AssignOfferToMember(offer.MemberId, offer.OfferPackageId, Math.Min(offer.PaymentMethodId, 0));
                // A negative return from AssignOfferToMember means the limit was hit. The member
                // is logged and skipped, and the loop continues with the next renewal.
                if (renewed < 0)
                {
                    // Active-offer limit reached — skip this cycle.
                    _db.AddLog(new ActivityLog
                    {
                        MemberId       = offer.MemberId,
                        MemberUsername = ResolveMemberUsername(offer.MemberId),
                        LogType        = LogType.Member,
                        Action         = "offer_renewal_skipped",
                        Details        = $"Recurring offer '{offer.OfferPackageName}' renewal skipped (active offer limit reached)",
                    });
                    continue;
                }
                _db.AddLog(new ActivityLog
                {
                    MemberId       = offer.MemberId,
                    MemberUsername = ResolveMemberUsername(offer.MemberId),
                    LogType        = LogType.Member,
                    Action         = "offer_renewed",
                    Details        = $"Recurring offer '{offer.OfferPackageName}' renewed",
                });
            }

            // ── Birthday offers ──
            var today = now.ToString("yyyy-MM-dd");

            // Get active birthday offer packages.
            var birthdayPackages = _db.GetOfferPackages()
                .Where(p => p.IsBirthdayOffer && p.IsActive)
                .ToList();
            // This return also ends the whole scheduled run. Any code added below the birthday
            // section would not run when no birthday package is active.
            if (birthdayPackages.Count == 0) return; // No birthday package configured yet

            foreach (var member in _db.GetMembersWithBirthdayToday())
            {
                // Skip each package this member already received today
                var existing = _db.GetMemberOffers(member.Id);
                foreach (var pkg in birthdayPackages)
                {
                    // AssignedAt is compared as text, so this relies on it starting with the same
                    // "yyyy-MM-dd" form as today. With two slots a day, this check is what stops
                    // the 21:00 run from granting the same package again after the 09:00 run.
                    bool alreadyReceived = existing.Any(o =>
                        o.OfferPackageId == pkg.Id &&
                        o.AssignedAt.StartsWith(today));
                    if (alreadyReceived) continue;

                    // A payment method id of -1 is passed for birthday grants. Renewals keep a free
                    // offer free and bill any other as pay later, since nobody paid for the new period.
                    int assigned = _db.AssignOfferToMember(member.Id, pkg.Id, -1);
                    if (assigned < 0)
                    {
                        _db.AddLog(new ActivityLog
                        {
                            MemberId       = member.Id,
                            MemberUsername = member.Username,
                            LogType        = LogType.Member,
                            Action         = "birthday_offer_skipped",
                            Details        = $"Birthday offer '{pkg.Name}' skipped (active offer limit reached)",
                        });
                        continue;
                    }
                    _db.AddLog(new ActivityLog
                    {
                        MemberId       = member.Id,
                        MemberUsername = member.Username,
                        LogType        = LogType.Member,
                        Action         = "birthday_offer",
                        Details        = $"Birthday offer '{pkg.Name}' assigned",
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Log($"[WARN] RunOfferSchedule error: {ex.Message}");
        }
    }

    // ====================================================================
    //  Network
    // ====================================================================

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Cancellation of ct makes the accept call throw OperationCanceledException, which
                // ends the loop.
                var tcp    = await _listener!.AcceptTcpClientAsync(ct);
                var tcpRef = tcp; // capture for closure
                // Each client is handled on its own task and is not awaited, so a slow TLS
                // handshake cannot hold up new accepts.
                _ = Task.Run(() => HandleClientAsync(tcpRef, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)               { Log($"Accept error: {ex.Message}"); }
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken ct)
    {
        SslStream ssl;
        try
        {
            ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
            // No client certificate is requested, so clients are not identified at the TLS layer.
            // Only TLS 1.2 and 1.3 are accepted.
            await ssl.AuthenticateAsServerAsync(
                serverCertificate: _serverCert,
                clientCertificateRequired: false,
                enabledSslProtocols: SslProtocols.Tls12 | SslProtocols.Tls13,
                checkCertificateRevocation: false);
        }
        catch (Exception ex)
        {
            Log($"[WARN] TLS handshake failed: {ex.Message}");
            // The connection is closed before any ConnectedClient exists, so HandleDisconnect
            // never runs for a failed handshake.
            tcp.Close(); return;
        }

        var client = new ConnectedClient
        {
            TcpClient = tcp,
            Stream    = ssl,
            IpAddress = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? ""
        };
        try
        {
            while (!ct.IsCancellationRequested && tcp.Connected)
            {
                // 16 MB ceiling per message.
                var msg = await NetworkHelper.ReceiveMessageAsync(ssl, 16 * 1024 * 1024);
                // A null message means the stream ended, and the client is treated as
                // disconnected.
                if (msg == null) break;
                // A failure while handling one message is logged and the loop keeps reading, so
                // one bad message does not drop the connection.
                try { await ProcessMessage(client, msg); }
                catch (Exception ex) { Log($"[WARN] ProcessMessage({client.ComputerNumber},{msg.Type}): {ex.GetType().Name}: {ex.Message}"); }
            }
        }
        catch { }
        finally { HandleDisconnect(client); ssl.Close(); tcp.Close(); }
    }
}
