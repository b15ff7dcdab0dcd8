using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

/// <summary>
/// The PC dashboard: one tile per device, following ComputerList and ComputerStatusChanged, the
/// selection (single or multi) and the commands of the tile menus, each sending the AdminService
/// call of its job.
/// </summary>
public class DashboardViewModel : BaseViewModel
{
    // DashboardView reads this field by reflection (GetSvc), so its name stays "_svc".
    private readonly AdminService      _svc;
    private readonly AdminCacheService _cache;

    private readonly HashSet<int> _safeShutdowns = new();
    private readonly Dictionary<int, Func<bool, Task>> _pendingStarts = new();
    private Func<List<int>, Task>? _pendingBatchStart;
    private bool _listsLoaded;

    private VoiceChatService? _voice;
    private VoiceMode _voiceMode = VoiceMode.PushToTalk;

    public ObservableCollection<ComputerTileViewModel> Computers         { get; } = new();
    public ObservableCollection<ComputerTileViewModel> SelectedComputers { get; } = new();
    public ObservableCollection<Member>                Members           { get; } = new();
    public ObservableCollection<ClientApp>             Apps              { get; } = new();
    public ObservableCollection<Product>               Products          { get; } = new();
    public ObservableCollection<PaymentMethod>         PaymentMethods    { get; } = new();
    public ObservableCollection<TimeCreditPreset>      TimeCreditAutoPresets { get; } = new();

    public AdminCacheService Cache => _cache;

    // ── Selection ─────────────────────────────────────────────────────────
    private ComputerTileViewModel? _selectedComputer;
    public ComputerTileViewModel? SelectedComputer
    {
        get => _selectedComputer;
        set
        {
            if (!Set(ref _selectedComputer, value)) return;
            // The player box shows the running session's count, or one for a new start.
            _selectedPlayerCount = value is { IsInUse: true } ? Math.Max(1, value.ActiveSessionPlayerCount) : 1;
            OnPropertyChanged(nameof(SelectedPlayerCount));
            RefreshActions();
        }
    }

    public bool HasMultiSelection => SelectedComputers.Count > 1;

    /// <summary>Free, connected devices other than the selected one: targets for a session move.</summary>
    public IEnumerable<ComputerTileViewModel> FreeComputers =>
        Computers.Where(c => c != SelectedComputer && IsStartable(c));

    public ComputerTileViewModel? MoveTargetComputer { get; set; }

    private double _tileSize = 140;
    public double TileSize
    {
        get => _tileSize;
        set => Set(ref _tileSize, Math.Clamp(value, 80, 320));
    }

    // ── Inputs ────────────────────────────────────────────────────────────
    private string _messageText = "";
    public string MessageText { get => _messageText; set { Set(ref _messageText, value); RefreshActions(); } }

    private string _warningText = "";
    public string WarningText { get => _warningText; set { Set(ref _warningText, value); RefreshActions(); } }

    private string _batchMessageText = "";
    public string BatchMessageText { get => _batchMessageText; set { Set(ref _batchMessageText, value); RefreshActions(); } }

    private string _batchWarningText = "";
    public string BatchWarningText { get => _batchWarningText; set { Set(ref _batchWarningText, value); RefreshActions(); } }

    private string _batchVolume = "";
    public string BatchVolume { get => _batchVolume; set { Set(ref _batchVolume, value); RefreshActions(); } }

    public string AdminLoginUsername { get; set; } = "";

    private int _selectedPlayerCount = 1;
    /// <summary>
    /// Players on the selected PC. At least one; on a PC in use a change goes to the server as a
    /// player-count change of the running session.
    /// </summary>
    public int SelectedPlayerCount
    {
        get => _selectedPlayerCount;
        set
        {
            if (!Set(ref _selectedPlayerCount, Math.Max(1, value))) return;
            if (SelectedComputer is { IsInUse: true } pc && pc.ActiveSessionPlayerCount != _selectedPlayerCount)
                _ = _svc.ChangePlayerCountAsync(pc.Number, _selectedPlayerCount);
        }
    }

    private int _batchPlayerCount = 1;
    public int BatchPlayerCount
    {
        get => _batchPlayerCount;
        set => Set(ref _batchPlayerCount, Math.Max(1, value));
    }

    // ── Flags ─────────────────────────────────────────────────────────────
    public bool HasSession    => SelectedComputer?.IsInUse == true;
    public bool SelectedIsOOO => SelectedComputer?.IsOutOfOrder == true;
    public bool CanStart      => !HasMultiSelection && IsStartable(SelectedComputer);
    public bool CanLogout     => !HasMultiSelection && HasSession;
    public bool CanMove       => !HasMultiSelection && HasSession;
    public bool CanEnterAdminMode      => !HasMultiSelection && HasLiveClient(SelectedComputer) && !SelectedComputer!.IsAdminMode;
    public bool CanBatchEnterAdminMode => SelectedComputers.Any(c => HasLiveClient(c) && !c.IsAdminMode);

    public bool CanLockPerm          => HasPerm(PermissionKey.AdminLockComputer);
    public bool CanReservePerm       => HasPerm(PermissionKey.AdminReserveComputer);
    public bool CanOOOPerm           => HasPerm(PermissionKey.AdminMarkOutOfOrder);
    public bool CanSendMsgPerm       => HasPerm(PermissionKey.AdminSendMessage);
    public bool CanFileTransferPerm  => HasPerm(PermissionKey.AdminFileTransfer);
    public bool CanRemoteDesktopPerm => HasPerm(PermissionKey.AdminRemoteAccess);

    // ── Single-PC commands ────────────────────────────────────────────────
    public AsyncRelayCommand Start30MinCommand           { get; }
    public AsyncRelayCommand Start1HourCommand           { get; }
    public AsyncRelayCommand Start2HourCommand           { get; }
    public AsyncRelayCommand StartPostpaidCommand        { get; }
    public AsyncRelayCommand StartPostpaidForUserCommand { get; }
    public AsyncRelayCommand StopSessionCommand          { get; }
    public AsyncRelayCommand MoveSessionCommand          { get; }
    public AsyncRelayCommand LockCommand                 { get; }
    public AsyncRelayCommand UnlockCommand               { get; }
    public AsyncRelayCommand ReserveCommand              { get; }
    public AsyncRelayCommand UnreserveCommand            { get; }
    public AsyncRelayCommand MarkOutOfOrderCommand       { get; }
    public AsyncRelayCommand UnmarkOutOfOrderCommand     { get; }
    public AsyncRelayCommand TurnOffCommand              { get; }
    public AsyncRelayCommand RestartCommand              { get; }
    public AsyncRelayCommand EnterAdminModeCommand       { get; }
    public AsyncRelayCommand AdminLoginUserCommand       { get; }
    public AsyncRelayCommand SendMessageCommand          { get; }
    public AsyncRelayCommand SendWarningCommand          { get; }

    // ── Batch commands (the selected PCs) ─────────────────────────────────
    public AsyncRelayCommand BatchStartPrepaidCommand   { get; }
    public AsyncRelayCommand BatchStartPostpaidCommand  { get; }
    public AsyncRelayCommand BatchStopCommand           { get; }
    public AsyncRelayCommand BatchLockCommand           { get; }
    public AsyncRelayCommand BatchReserveCommand        { get; }
    public AsyncRelayCommand BatchMarkOutOfOrderCommand { get; }
    public AsyncRelayCommand BatchEnterAdminModeCommand { get; }
    public AsyncRelayCommand BatchSendMessageCommand    { get; }
    public AsyncRelayCommand BatchSendWarningCommand    { get; }
    public AsyncRelayCommand BatchSetVolumeCommand      { get; }

    public DashboardViewModel(AdminService svc, AdminCacheService cache)
    {
        _svc   = svc;
        _cache = cache;

        _svc.ComputerListReceived           += OnComputerList;
        _svc.ComputerStatusChanged          += OnComputerStatus;
        _svc.MemberListReceived             += OnMembers;
        _svc.MemberUpdated                  += OnMemberUpdated;
        _svc.MemberAddedFull                += OnMemberUpdated;
        _svc.MemberDeleted                  += OnMemberDeleted;
        _svc.ClientAppListReceived          += apps => OnUi(() => Refill(Apps, apps));
        _svc.ProductListReceived            += list => OnUi(() => Refill(Products, list));
        _svc.PaymentMethodListReceived      += list => OnUi(() => Refill(PaymentMethods, list));
        _svc.TimeCreditPresetListReceived   += list => OnUi(() => Refill(TimeCreditAutoPresets, list));
        _svc.SafeShutdownReceived           += n => OnUi(() => MarkSafeShutdown(n));
        _svc.GuestDebtWarning               += OnGuestDebtWarning;
        _svc.BatchGuestDebtWarning          += OnBatchGuestDebtWarning;
        _svc.EmployeeProfileReceived        += _ => OnUi(RefreshActions);
        _svc.CurrencyReceived               += OnCurrency;
        _svc.Disconnected                   += OnDisconnected;
        // The server ends the call when the PC drops; the local microphone stops with it.
        _svc.VoiceStopped                   += () => { var v = _voice; _voice = null; if (v is not null) _ = v.StopAsync(); };

        // ── single PC ──
        Start30MinCommand    = new AsyncRelayCommand(_ => StartPrepaidAsync(30),  _ => CanStart);
        Start1HourCommand    = new AsyncRelayCommand(_ => StartPrepaidAsync(60),  _ => CanStart);
        Start2HourCommand    = new AsyncRelayCommand(_ => StartPrepaidAsync(120), _ => CanStart);
        StartPostpaidCommand = new AsyncRelayCommand(_ => StartPostpaidAsync(null), _ => CanStart);
        StartPostpaidForUserCommand = new AsyncRelayCommand(p => StartPostpaidAsync(p as string), _ => CanStart);
        StopSessionCommand   = new AsyncRelayCommand(_ => OnSelected(n => _svc.StopSessionAsync(n)), _ => CanLogout);
        MoveSessionCommand   = new AsyncRelayCommand(async _ =>
        {
            if (SelectedComputer is not { } src || MoveTargetComputer is not { } tgt) return;
            await _svc.MoveSessionAsync(src.Number, tgt.Number);
        }, _ => CanMove);
        LockCommand             = new AsyncRelayCommand(_ => OnSelected(n => _svc.LockComputerAsync(n)),        _ => CanLockPerm);
        UnlockCommand           = new AsyncRelayCommand(_ => OnSelected(n => _svc.UnlockComputerAsync(n)),      _ => CanLockPerm);
        ReserveCommand          = new AsyncRelayCommand(_ => OnSelected(n => _svc.ReserveComputerAsync(n)),     _ => CanReservePerm);
        UnreserveCommand        = new AsyncRelayCommand(_ => OnSelected(n => _svc.UnreserveComputerAsync(n)),   _ => CanReservePerm);
        MarkOutOfOrderCommand   = new AsyncRelayCommand(_ => OnSelected(n => _svc.MarkOutOfOrderAsync(n)),      _ => CanOOOPerm);
        UnmarkOutOfOrderCommand = new AsyncRelayCommand(_ => OnSelected(n => _svc.UnmarkOutOfOrderAsync(n)),    _ => CanOOOPerm);
        TurnOffCommand          = new AsyncRelayCommand(_ => PowerCommandAsync("SHUTDOWN", "Shut down"), _ => HasLiveClient(SelectedComputer));
        RestartCommand          = new AsyncRelayCommand(_ => PowerCommandAsync("RESTART", "Restart"),    _ => HasLiveClient(SelectedComputer));
        EnterAdminModeCommand   = new AsyncRelayCommand(_ => OnSelected(n => _svc.SendCommandAsync(n, "ENTERADMIN")), _ => CanEnterAdminMode);
        AdminLoginUserCommand   = new AsyncRelayCommand(async _ =>
        {
            if (SelectedComputer is not { } pc || string.IsNullOrWhiteSpace(AdminLoginUsername)) return;
            await _svc.AdminLoginUserAsync(pc.Number, AdminLoginUsername);
        });
        SendMessageCommand = new AsyncRelayCommand(async _ =>
        {
            if (SelectedComputer is not { } pc || string.IsNullOrWhiteSpace(MessageText)) return;
            await _svc.SendMessageAsync(pc.Number, MessageText);
            MessageText = "";
        }, _ => HasLiveClient(SelectedComputer) && CanSendMsgPerm && !string.IsNullOrWhiteSpace(MessageText));
        SendWarningCommand = new AsyncRelayCommand(async _ =>
        {
            if (SelectedComputer is not { } pc || string.IsNullOrWhiteSpace(WarningText)) return;
            await _svc.SendWarningAsync(pc.Number, WarningText);
            WarningText = "";
        }, _ => HasLiveClient(SelectedComputer) && CanSendMsgPerm && !string.IsNullOrWhiteSpace(WarningText));

        // ── batch ──
        BatchStartPrepaidCommand  = new AsyncRelayCommand(
            p => int.TryParse(p?.ToString(), out var minutes) ? StartFixedTimeBatchAsync(minutes) : Task.CompletedTask,
            _ => SelectedComputers.Any(IsStartable));
        BatchStartPostpaidCommand = new AsyncRelayCommand(_ => StartPostpaidBatchAsync(),
            _ => SelectedComputers.Any(IsStartable));
        BatchStopCommand = new AsyncRelayCommand(
            _ => _svc.BatchComputerCommandAsync(SelectedComputers.Where(c => c.IsInUse).Select(c => c.Number), "StopSession"),
            _ => SelectedComputers.Any(c => c.IsInUse));
        // The toggles follow the tile the menu was opened on, the one whose check mark it shows.
        BatchLockCommand = new AsyncRelayCommand(
            _ => BatchAsync(SelectedComputer is { IsLocked: true, IsOutOfOrder: false } ? "Unlock" : "Lock"),
            _ => CanLockPerm);
        BatchReserveCommand = new AsyncRelayCommand(
            _ => BatchAsync(SelectedComputer?.IsReserved == true ? "Unreserve" : "Reserve"),
            _ => CanReservePerm);
        BatchMarkOutOfOrderCommand = new AsyncRelayCommand(
            _ => BatchAsync(SelectedIsOOO ? "CancelOutOfOrder" : "MarkOutOfOrder"),
            _ => CanOOOPerm);
        BatchEnterAdminModeCommand = new AsyncRelayCommand(
            _ => _svc.BatchComputerCommandAsync(SelectedComputers.Where(c => HasLiveClient(c) && !c.IsAdminMode).Select(c => c.Number), "EnterAdminMode"),
            _ => CanBatchEnterAdminMode);
        BatchSendMessageCommand = new AsyncRelayCommand(async _ =>
        {
            if (string.IsNullOrWhiteSpace(BatchMessageText)) return;
            await BatchAsync("SendMessage", BatchMessageText);
            BatchMessageText = "";
        }, _ => SelectedComputers.Count > 0 && CanSendMsgPerm && !string.IsNullOrWhiteSpace(BatchMessageText));
        BatchSendWarningCommand = new AsyncRelayCommand(async _ =>
        {
            if (string.IsNullOrWhiteSpace(BatchWarningText)) return;
            await BatchAsync("SendMessage", "__CMD__WARN::" + BatchWarningText);
            BatchWarningText = "";
        }, _ => SelectedComputers.Count > 0 && CanSendMsgPerm && !string.IsNullOrWhiteSpace(BatchWarningText));
        BatchSetVolumeCommand = new AsyncRelayCommand(
            _ => int.TryParse(BatchVolume, out var volume)
                ? BatchAsync("SendMessage", $"__CMD__VOLUME::{volume}")
                : Task.CompletedTask,
            p => SelectedComputers.Count > 0 && int.TryParse(BatchVolume, out var _));

        SelectedComputers.CollectionChanged += (_, _) => RefreshActions();

        // The tiles compute their clocks and running costs against the current time; this ticks
        // them once a second.
        if (Application.Current is not null)
        {
            var clock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += (_, _) =>
            {
                foreach (var t in Computers)
                    if (t.IsInUse) t.NotifyTimeChanged();
            };
            clock.Start();
        }
    }

    // ── Selection ─────────────────────────────────────────────────────────

    /// <summary>
    /// Ctrl toggles the tile in the selection, Shift selects the range from the current tile to
    /// this one in display order, and a plain click selects this tile alone.
    /// </summary>
    public void SelectTile(ComputerTileViewModel tile, bool ctrl = false, bool shift = false)
    {
        if (ctrl)
        {
            if (SelectedComputers.Contains(tile))
            {
                tile.IsSelected = false;
                SelectedComputers.Remove(tile);
                SelectedComputer = SelectedComputers.LastOrDefault();
            }
            else
            {
                tile.IsSelected = true;
                SelectedComputers.Add(tile);
                SelectedComputer = tile;
            }
            RefreshActions();
            return;
        }

        if (shift && SelectedComputer is { } anchor && Computers.Contains(anchor))
        {
            int a = Computers.IndexOf(anchor), b = Computers.IndexOf(tile);
            ClearSelection();
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            {
                Computers[i].IsSelected = true;
                SelectedComputers.Add(Computers[i]);
            }
            SelectedComputer = tile;
            RefreshActions();
            return;
        }

        ClearSelection();
        tile.IsSelected = true;
        SelectedComputers.Add(tile);
        SelectedComputer = tile;
        RefreshActions();
    }

    public void SelectAll()
    {
        ClearSelection();
        foreach (var t in Computers)
        {
            t.IsSelected = true;
            SelectedComputers.Add(t);
        }
        if (SelectedComputer is null || !SelectedComputers.Contains(SelectedComputer))
            SelectedComputer = Computers.FirstOrDefault();
        RefreshActions();
    }

    private void ClearSelection()
    {
        foreach (var t in Computers) t.IsSelected = false;
        SelectedComputers.Clear();
    }

    /// <summary>Re-raises every flag and command state that depends on the selection.</summary>
    public void RefreshActions()
    {
        OnPropertyChanged(nameof(HasMultiSelection));
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(SelectedIsOOO));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanLogout));
        OnPropertyChanged(nameof(CanMove));
        OnPropertyChanged(nameof(CanLockPerm));
        OnPropertyChanged(nameof(CanReservePerm));
        OnPropertyChanged(nameof(CanOOOPerm));
        OnPropertyChanged(nameof(CanSendMsgPerm));
        OnPropertyChanged(nameof(CanFileTransferPerm));
        OnPropertyChanged(nameof(CanRemoteDesktopPerm));
        UpdateHasClientFlag();
        // Commands are created in the constructor; the selection setters can run before that.
        foreach (var c in new[]
        {
            Start30MinCommand, Start1HourCommand, Start2HourCommand, StartPostpaidCommand,
            StartPostpaidForUserCommand, StopSessionCommand, MoveSessionCommand, LockCommand,
            UnlockCommand, ReserveCommand, UnreserveCommand, MarkOutOfOrderCommand,
            UnmarkOutOfOrderCommand, TurnOffCommand, RestartCommand, EnterAdminModeCommand,
            SendMessageCommand, SendWarningCommand, BatchStartPrepaidCommand,
            BatchStartPostpaidCommand, BatchStopCommand, BatchLockCommand, BatchReserveCommand,
            BatchMarkOutOfOrderCommand, BatchEnterAdminModeCommand, BatchSendMessageCommand,
            BatchSendWarningCommand, BatchSetVolumeCommand
        })
            c?.RaiseCanExecuteChanged();
    }

    /// <summary>Re-raises the flags that depend on whether the selected PCs run a connected client.</summary>
    public void UpdateHasClientFlag()
    {
        OnPropertyChanged(nameof(CanEnterAdminMode));
        OnPropertyChanged(nameof(CanBatchEnterAdminMode));
    }

    /// <summary>
    /// Notes that this PC is going down on purpose (close, shutdown, restart), so its drop from
    /// the network is not reported as a lost connection.
    /// </summary>
    public void MarkSafeShutdown(int computerNumber) => _safeShutdowns.Add(computerNumber);

    // ── Sessions ──────────────────────────────────────────────────────────

    private Task StartPrepaidAsync(int minutes)
    {
        if (SelectedComputer is not { } pc) return Task.CompletedTask;
        int n = pc.Number, players = SelectedPlayerCount;
        // Kept until the server answers, so a guest-debt warning can resend it with the bypass.
        _pendingStarts[n] = bypass => _svc.StartPrepaidSessionAsync(n, minutes, players, bypass);
        return _svc.StartPrepaidSessionAsync(n, minutes, players);
    }

    private Task StartPostpaidAsync(string? username)
    {
        if (SelectedComputer is not { } pc) return Task.CompletedTask;
        int n = pc.Number, players = SelectedPlayerCount;
        if (string.IsNullOrWhiteSpace(username))
        {
            _pendingStarts[n] = bypass => _svc.StartPostpaidSessionAsync(n, playerCount: players, bypassGuestDebt: bypass);
            return _svc.StartPostpaidSessionAsync(n, playerCount: players);
        }
        _pendingStarts.Remove(n);
        return _svc.StartPostpaidSessionAsync(n, username, null, players, false, username);
    }

    public Task StartFixedTimeBatchAsync(int minutes)
    {
        var numbers = SelectedComputers.Where(IsStartable).Select(c => c.Number).ToList();
        if (numbers.Count == 0) return Task.CompletedTask;
        int players = BatchPlayerCount;
        _pendingBatchStart = held => _svc.BatchStartPrepaidSessionAsync(held, minutes, players, null, true);
        return _svc.BatchStartPrepaidSessionAsync(numbers, minutes, players);
    }

    private Task StartPostpaidBatchAsync()
    {
        var numbers = SelectedComputers.Where(IsStartable).Select(c => c.Number).ToList();
        if (numbers.Count == 0) return Task.CompletedTask;
        int players = BatchPlayerCount;
        _pendingBatchStart = held => _svc.BatchStartPostpaidSessionAsync(held, players, true);
        return _svc.BatchStartPostpaidSessionAsync(numbers, players);
    }

    /// <summary>
    /// The server held a start back because the PC's guest still owes money. Staff may start
    /// anyway, or continue the guest's earlier session when the server offers one.
    /// </summary>
    private void OnGuestDebtWarning(int computerNumber, decimal debt, int? resumableSessionId)
    {
        OnUiLater(() =>
        {
            if (!_pendingStarts.Remove(computerNumber, out var resend)) return;
            var owed = MoneyFormatter.Format(debt, _svc.CurrentCurrencyCode);
            if (resumableSessionId is int sessionId)
            {
                var choice = DarkMessageBox.Show(
                    $"The guest of PC-{computerNumber:D2} still owes {owed}.\n\n" +
                    "Yes: start a new session anyway.\nNo: continue the previous session.",
                    "Guest debt", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (choice == MessageBoxResult.Yes) _ = resend(true);
                else if (choice == MessageBoxResult.No) _ = _svc.ResumeSessionAsync(sessionId, computerNumber);
                return;
            }
            if (DarkMessageBox.Show($"The guest of PC-{computerNumber:D2} still owes {owed}.\nStart the session anyway?",
                    "Guest debt", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                _ = resend(true);
        });
    }

    private void OnBatchGuestDebtWarning(List<(int memberId, decimal debt)> items)
    {
        // Each item carries the computer number of a held-back start and the guest's debt.
        OnUiLater(() =>
        {
            var resend = _pendingBatchStart;
            _pendingBatchStart = null;
            if (resend is null || items.Count == 0) return;
            var lines = string.Join("\n", items.Select(i =>
                $"PC-{i.memberId:D2}: {MoneyFormatter.Format(i.debt, _svc.CurrentCurrencyCode)}"));
            if (DarkMessageBox.Show($"These guests still owe money:\n{lines}\n\nStart their sessions anyway?",
                    "Guest debt", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                _ = resend(items.Select(i => i.memberId).ToList());
        });
    }

    // ── PC control ────────────────────────────────────────────────────────

    private Task PowerCommandAsync(string command, string verb)
    {
        if (SelectedComputer is not { } pc) return Task.CompletedTask;
        if (DarkMessageBox.Show($"{verb} PC-{pc.Number:D2}?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        MarkSafeShutdown(pc.Number);
        return _svc.SendCommandAsync(pc.Number, command);
    }

    private Task OnSelected(Func<int, Task> send)
        => SelectedComputer is { } pc ? send(pc.Number) : Task.CompletedTask;

    private Task BatchAsync(string action, string text = "")
        => _svc.BatchComputerCommandAsync(SelectedComputers.Select(c => c.Number), action, text);

    // ── Voice announce (talk to the selected PC) ──────────────────────────

    public async Task ToggleVoiceAsync()
    {
        if (_voice is { } active)
        {
            _voice = null;
            await active.StopAsync();
            return;
        }
        if (SelectedComputer is not { } pc || !HasLiveClient(pc)) return;
        _voice = new VoiceChatService(_svc, pc.Number, pc.IpAddress ?? "") { Mode = _voiceMode };
        await _voice.StartAsync();
    }

    public void ToggleVoiceMode()
    {
        _voiceMode = _voiceMode == VoiceMode.PushToTalk ? VoiceMode.AlwaysTransmit : VoiceMode.PushToTalk;
        if (_voice is not null) _voice.Mode = _voiceMode;
        AdminToast.Show(_voiceMode == VoiceMode.PushToTalk ? "Voice: push to talk" : "Voice: always on");
    }

    public void SetVoicePtt(bool held) => _voice?.SetPtt(held);

    // ── Service events ────────────────────────────────────────────────────

    private void OnComputerList(List<Computer> list)
    {
        OnUi(() =>
        {
            // Tiles are matched by number and updated in place, so the selection survives a
            // full refresh.
            var numbers = list.Select(c => c.Number).ToHashSet();
            foreach (var gone in Computers.Where(t => !numbers.Contains(t.Number)).ToList())
            {
                Computers.Remove(gone);
                SelectedComputers.Remove(gone);
                if (SelectedComputer == gone) SelectedComputer = null;
            }
            foreach (var c in list) UpsertTile(c);
            RefreshActions();
        });

        // The lists the dashboard and its windows read are fetched once per connection.
        if (_listsLoaded) return;
        _listsLoaded = true;
        _ = LoadListsAsync();
    }

    private void OnComputerStatus(Computer c)
    {
        OnUi(() =>
        {
            var tile = Computers.FirstOrDefault(t => t.Number == c.Number);
            bool wasConnected = tile?.IsConnected == true;
            UpsertTile(c);
            // A PC marked safe keeps its mark until it has dropped (or comes back).
            if (c.IsConnected) { if (!wasConnected) _safeShutdowns.Remove(c.Number); }
            else if (wasConnected && !_safeShutdowns.Remove(c.Number))
                AdminToast.Show($"PC-{c.Number:D2} lost its connection.", true);
            if (tile is not null && (tile == SelectedComputer || SelectedComputers.Contains(tile)))
                RefreshActions();
        });
    }

    private void UpsertTile(Computer c)
    {
        var tile = Computers.FirstOrDefault(t => t.Number == c.Number);
        if (tile is not null) { tile.Update(c); return; }
        // Tiles stay in PC-number order.
        int i = 0;
        while (i < Computers.Count && Computers[i].Number < c.Number) i++;
        Computers.Insert(i, new ComputerTileViewModel(c, Members));
    }

    private async Task LoadListsAsync()
    {
        try { var m = await _cache.Members.GetAsync();        OnMembers(m); }                                   catch (TimeoutException) { }
        try { var p = await _cache.PaymentMethods.GetAsync(); OnUi(() => Refill(PaymentMethods, p)); }         catch (TimeoutException) { }
        try { var p = await _cache.Products.GetAsync();       OnUi(() => Refill(Products, p)); }               catch (TimeoutException) { }
        await _svc.GetTimeCreditPresetsAsync();
    }

    private void OnMembers(List<Member> list)
    {
        OnUi(() =>
        {
            Refill(Members, list);
            foreach (var t in Computers) t.NotifyMemberChanged();
        });
    }

    private void OnMemberUpdated(Member m)
    {
        OnUi(() =>
        {
            var i = Members.ToList().FindIndex(x => x.Id == m.Id);
            if (i >= 0) Members[i] = m; else Members.Add(m);
            foreach (var t in Computers) t.NotifyMemberChanged();
        });
    }

    private void OnMemberDeleted(int id)
    {
        OnUi(() =>
        {
            var m = Members.FirstOrDefault(x => x.Id == id);
            if (m is not null) Members.Remove(m);
        });
    }

    private void OnCurrency(string code)
    {
        ComputerTileViewModel.CurrentCurrencyCode = code;
        OnUi(() =>
        {
            foreach (var t in Computers) t.NotifyCurrencyChanged();
        });
    }

    private void OnDisconnected()
    {
        _listsLoaded = false;
        _safeShutdowns.Clear();
        _pendingStarts.Clear();
        _pendingBatchStart = null;
        var voice = _voice;
        _voice = null;
        if (voice is not null) _ = voice.StopAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    /// <summary>Mirrors the server's rule for a start: free, connected, not disabled, reserved or out of order.</summary>
    private static bool IsStartable(ComputerTileViewModel? c)
        => c is { IsFree: true, IsConnected: true, IsDisabled: false, IsReserved: false, IsOutOfOrder: false };

    private static bool HasLiveClient(ComputerTileViewModel? c) => c is { IsConnected: true, HasClient: true };

    private bool HasPerm(string key)
    {
        var e = _svc.CurrentEmployee;
        // With no current employee the action is allowed, as in DebtsViewModel.CanTransferDebt.
        return e == null || e.IsFullAccess || PermissionKey.Has(e.Permissions, key);
    }

    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T>? items)
    {
        target.Clear();
        if (items is null) return;
        foreach (var i in items) target.Add(i);
    }

    /// <summary>Service events arrive off the UI thread; collections are changed on the dispatcher.</summary>
    private static void OnUi(Action a) => Application.Current?.Dispatcher.Invoke(a);

    /// <summary>Queued, not awaited: a prompt must not hold the service's receive loop.</summary>
    private static void OnUiLater(Action a) => Application.Current?.Dispatcher.BeginInvoke(a);
}
