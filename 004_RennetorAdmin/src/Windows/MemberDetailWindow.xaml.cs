using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

/// <summary>
/// One member's record: balances and account actions, the open bill with its pay-all, and the
/// member's sessions, logs, offers and notes. One window per member; opening it again brings the
/// open one to the front.
/// </summary>
public partial class MemberDetailWindow : Window
{
    private static readonly Dictionary<int, MemberDetailWindow> _openWindows = new();

    private readonly AdminService _svc;
    private readonly AdminCacheService _cache;
    private readonly IEnumerable<PaymentMethod> _topUpMethods;
    private readonly IEnumerable<TimeCreditPreset> _timeCreditPresets;
    private Member _member;

    private readonly ObservableCollection<UserSessionItemViewModel> _history = new();
    private readonly ObservableCollection<ExtraActiveSessionViewModel> _active = new();
    private readonly ObservableCollection<Session> _sessions = new();
    private readonly ObservableCollection<LogItemViewModel> _logs = new();
    private readonly ObservableCollection<MemberOffer> _offers = new();
    private readonly ObservableCollection<MemberNote> _notes = new();

    private UserSession? _userSession;
    private List<MemberTimeCredit> _timeCredits = new();

    // Replies carry no request id. A reply whose rows name this member is always taken; one that
    // names nobody (no open tab, an empty list) only while this window's own request is pending.
    private bool _userSessionPending;
    private bool _timeCreditsPending;
    private bool _sessionsPending;
    private bool _logsPending;
    private bool _offersPending;
    private bool _notesPending;

    public static void OpenSingle(Member member, AdminService svc, IEnumerable<UserGroup> userGroups,
        IEnumerable<PaymentMethod> topUpMethods, IEnumerable<TimeCreditPreset> timeCreditPresets,
        Window? owner, AdminCacheService cache)
    {
        if (_openWindows.TryGetValue(member.Id, out var open))
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }

        var win = new MemberDetailWindow(member, svc, userGroups, topUpMethods, timeCreditPresets, cache);
        if (owner != null && owner.IsLoaded) win.Owner = owner;
        _openWindows[member.Id] = win;
        win.Closed += (_, _) => _openWindows.Remove(member.Id);
        win.Show();
    }

    private MemberDetailWindow(Member member, AdminService svc, IEnumerable<UserGroup> userGroups,
        IEnumerable<PaymentMethod> topUpMethods, IEnumerable<TimeCreditPreset> timeCreditPresets,
        AdminCacheService cache)
    {
        InitializeComponent();
        _member = member;
        _svc = svc;
        _cache = cache;
        _topUpMethods = topUpMethods;
        _timeCreditPresets = timeCreditPresets;

        HistoryGrid.ItemsSource = _history;
        ActiveList.ItemsSource = _active;
        SessionsGrid.ItemsSource = _sessions;
        LogsGrid.ItemsSource = _logs;
        OffersGrid.ItemsSource = _offers;
        NotesList.ItemsSource = _notes;
        CmbGroup.ItemsSource = userGroups;

        _svc.MemberUpdated += OnMemberUpdated;
        _svc.MemberDeleted += OnMemberDeleted;
        _svc.UserSessionReceived += OnUserSession;
        _svc.TimeCreditListReceived += OnTimeCredits;
        _svc.MemberSessionListReceived += OnSessions;
        _svc.MemberLogListReceived += OnLogs;
        _svc.MemberOfferListReceived += OnOffers;
        _svc.MemberNoteListReceived += OnNotes;
        Closed += (_, _) =>
        {
            _svc.MemberUpdated -= OnMemberUpdated;
            _svc.MemberDeleted -= OnMemberDeleted;
            _svc.UserSessionReceived -= OnUserSession;
            _svc.TimeCreditListReceived -= OnTimeCredits;
            _svc.MemberSessionListReceived -= OnSessions;
            _svc.MemberLogListReceived -= OnLogs;
            _svc.MemberOfferListReceived -= OnOffers;
            _svc.MemberNoteListReceived -= OnNotes;
        };

        ShowMember();
        LoadAll();
    }

    // ── Loading ───────────────────────────────────────────────────────────

    private void LoadAll()
    {
        LoadBill();
        _sessionsPending = true;
        _ = _svc.GetMemberSessionsAsync(_member.Id, 50);
        _logsPending = true;
        _ = _svc.GetMemberLogsAsync(_member.Id, 30, 100);
        _offersPending = true;
        _ = _svc.GetMemberOffersAsync(_member.Id, 50);
        _notesPending = true;
        _ = _svc.GetMemberNotesAsync(_member.Id);
    }

    /// <summary>The open tab and the time credits together make the bill and the pay-all cart.</summary>
    private void LoadBill()
    {
        _userSessionPending = true;
        _timeCreditsPending = true;
        _ = _svc.GetUserSessionAsync(_member.Id);
        _ = _svc.GetTimeCreditsAsync(_member.Id);
    }

    private void ShowMember()
    {
        var cur = _svc.CurrentCurrencyCode;
        Title = _member.Username;
        TxtTitle.Text = _member.Username;
        TxtSubtitle.Text = $"{_member.FullName}  {_member.Phone}  ·  {_member.UserGroupName}" +
                           (_member.IsLocked ? "  ·  locked" : "") + (_member.IsActive ? "" : "  ·  inactive");
        TxtBalances.Text =
            $"Balance {MoneyFormatter.Format(_member.Balance, cur)}   " +
            $"Bonus {MoneyFormatter.Format(_member.BonusBalance, cur)}   " +
            $"Time {MoneyFormatter.Format(_member.TimeBalance, cur)}   " +
            $"Outstanding {MoneyFormatter.Format(_member.Outstanding, cur)}   " +
            $"Max debt {(_member.IsUnlimitedDebt ? "unlimited" : MoneyFormatter.Format(_member.MaxDebt, cur))}";
        BtnLock.Content = _member.IsLocked ? "Unlock" : "Lock";
        ChkLeaderboardOptOut.IsChecked = _member.LeaderboardOptOut;
        CmbGroup.SelectedItem = CmbGroup.Items.OfType<UserGroup>().FirstOrDefault(g => g.Id == _member.UserGroupId);
    }

    // ── Replies ───────────────────────────────────────────────────────────

    private void OnMemberUpdated(Member m)
    {
        if (m.Id != _member.Id) return;
        Dispatcher.Invoke(() => { _member = m; ShowMember(); });
    }

    private void OnMemberDeleted(int memberId)
    {
        if (memberId != _member.Id) return;
        Dispatcher.Invoke(Close);
    }

    private void OnUserSession(UserSession? us)
    {
        Dispatcher.Invoke(() =>
        {
            if (us != null ? us.MemberId != _member.Id : !_userSessionPending) return;
            _userSessionPending = false;
            _userSession = us;
            RebuildBill();
        });
    }

    private void OnTimeCredits(List<MemberTimeCredit> credits)
    {
        Dispatcher.Invoke(() =>
        {
            if (credits.Count > 0 ? credits[0].MemberId != _member.Id : !_timeCreditsPending) return;
            _timeCreditsPending = false;
            _timeCredits = credits;
            RebuildBill();
        });
    }

    private void OnSessions(List<Session> list)
    {
        Dispatcher.Invoke(() =>
        {
            if (list.Count > 0 ? list[0].MemberId != _member.Id : !_sessionsPending) return;
            _sessionsPending = false;
            _sessions.Clear();
            foreach (var s in list) _sessions.Add(s);
        });
    }

    private void OnLogs(List<ActivityLog> list)
    {
        Dispatcher.Invoke(() =>
        {
            if (list.Count > 0 ? list[0].MemberId != _member.Id : !_logsPending) return;
            _logsPending = false;
            var cur = _svc.CurrentCurrencyCode;
            _logs.Clear();
            foreach (var l in list)
            {
                _logs.Add(new LogItemViewModel
                {
                    LogType        = l.LogType,
                    TypeIcon       = LogIcon(l.LogType),
                    TypeLabel      = l.LogType.ToString(),
                    ActionLabel    = l.Action,
                    DateDisplay    = CalendarHelper.Format(l.DateTime, "fulls"),
                    CostDisplay    = l.IsFinancial ? MoneyFormatter.Format(l.Cost, cur) : "",
                    BalanceDisplay = l.UserBalance.HasValue ? MoneyFormatter.Format(l.UserBalance.Value, cur) : "",
                    Employee       = l.EmployeeName,
                    Details        = l.Details
                });
            }
        });
    }

    private void OnOffers(List<MemberOffer> list)
    {
        Dispatcher.Invoke(() =>
        {
            if (list.Count > 0 ? list[0].MemberId != _member.Id : !_offersPending) return;
            _offersPending = false;
            _offers.Clear();
            foreach (var o in list) _offers.Add(o);
        });
    }

    private void OnNotes(List<MemberNote> list)
    {
        Dispatcher.Invoke(() =>
        {
            if (list.Count > 0 ? list[0].MemberId != _member.Id : !_notesPending) return;
            _notesPending = false;
            _notes.Clear();
            foreach (var n in list) _notes.Add(n);
        });
    }

    private static string LogIcon(LogType t) => t switch
    {
        LogType.Financial => "💰",
        LogType.Session   => "🖥",
        LogType.Login     => "🔑",
        LogType.Product   => "🛒",
        LogType.Member    => "👤",
        _                 => "•"
    };

    /// <summary>
    /// Lists the open tab (sessions, products, offers) and the time credits, newest first, and the
    /// member's running sessions above them.
    /// </summary>
    private void RebuildBill()
    {
        var cur = _svc.CurrentCurrencyCode;
        var rows = new List<UserSessionItemViewModel>();

        foreach (var s in _userSession?.Sessions ?? new List<UserSessionSession>())
        {
            rows.Add(new UserSessionItemViewModel
            {
                TypeIcon    = "🖥",
                IsSession   = true,
                ItemId      = s.Id,
                IsPaid      = s.IsPaid,
                IsVoid      = s.IsVoid,
                IsActive    = s.IsActive,
                SortDate    = s.StartTime,
                Description = $"PC-{s.ComputerNumber:D2}  {s.UsedMinutes}m  {s.Type}",
                Date        = CalendarHelper.Format(s.StartTime, "fulls"),
                RawCost     = s.TimeCost,
                CostDisplay = MoneyFormatter.Format(s.TimeCost, cur),
                StatusText  = StatusOf(s.IsVoid, s.IsPaid, s.IsActive)
            });
        }

        foreach (var p in _userSession?.Products ?? new List<UserSessionProduct>())
        {
            rows.Add(new UserSessionItemViewModel
            {
                TypeIcon        = "🛒",
                ItemId          = p.Id,
                IsPaid          = p.IsPaid,
                IsVoid          = p.IsVoid,
                SortDate        = p.AddedAt,
                Description     = p.Quantity > 1 ? $"{p.ProductName} ×{p.Quantity}" : p.ProductName,
                Date            = CalendarHelper.Format(p.AddedAt, "fulls"),
                RawCost         = p.NetPrice,
                CostDisplay     = MoneyFormatter.Format(p.NetPrice, cur),
                StatusText      = StatusOf(p.IsVoid, p.IsPaid, false),
                DiscountApplied = p.DiscountApplied,
                DiscountOfferId = p.DiscountOfferId
            });
        }

        foreach (var o in _userSession?.ActiveOffers ?? new List<MemberOffer>())
        {
            DateTime.TryParse(o.AssignedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var assigned);
            rows.Add(new UserSessionItemViewModel
            {
                TypeIcon    = "🎁",
                IsOffer     = true,
                ItemId      = o.Id,
                IsPaid      = o.IsPaid,
                IsVoid      = o.IsVoid,
                SortDate    = assigned,
                Description = o.OfferPackageName,
                Date        = CalendarHelper.Format(assigned, "fulls"),
                RawCost     = o.AssignedPrice,
                CostDisplay = MoneyFormatter.Format(o.AssignedPrice, cur),
                StatusText  = StatusOf(o.IsVoid, o.IsPaid, false)
            });
        }

        foreach (var c in _timeCredits)
        {
            rows.Add(new UserSessionItemViewModel
            {
                TypeIcon     = "⏱",
                IsTimeCredit = true,
                ItemId       = c.Id,
                IsPaid       = c.IsPaid,
                IsVoid       = c.IsVoided,
                SortDate     = c.AddedAt,
                Description  = $"Time credit  (used {MoneyFormatter.Format(c.AmountUsed, cur)})",
                Date         = CalendarHelper.Format(c.AddedAt, "fulls"),
                RawCost      = c.Amount,
                CostDisplay  = MoneyFormatter.Format(c.Amount, cur),
                StatusText   = StatusOf(c.IsVoided, c.IsPaid, false)
            });
        }

        _history.Clear();
        foreach (var r in rows.OrderByDescending(r => r.SortDate)) _history.Add(r);

        _active.Clear();
        foreach (var s in (_userSession?.Sessions ?? new List<UserSessionSession>()).Where(s => s.IsActive))
        {
            _active.Add(new ExtraActiveSessionViewModel
            {
                ComputerNumber = s.ComputerNumber,
                PcLabel        = $"PC-{s.ComputerNumber:D2}",
                Duration       = $"{s.UsedMinutes}m",
                Cost           = MoneyFormatter.Format(s.TimeCost, cur)
            });
        }
    }

    private static string StatusOf(bool isVoid, bool isPaid, bool isActive) =>
        isVoid ? "Void" : isActive ? "Active" : isPaid ? "Paid" : "Unpaid";

    // ── Account actions ───────────────────────────────────────────────────

    private PaymentMethod? PickMethod(bool showPayLater, out bool payLater)
    {
        payLater = false;
        var dlg = new PaymentMethodDialog(_topUpMethods.Where(p => p.IsActive).ToList(), showPayLater) { Owner = this };
        if (dlg.ShowDialog() != true) return null;
        payLater = dlg.IsPayLater;
        return dlg.SelectedMethod;
    }

    private async void BtnTopUp_Click(object sender, RoutedEventArgs e)
    {
        var input = DarkInputBox.Show($"Amount to add ({_svc.CurrentCurrencyCode}):", "Top up", "");
        if (!decimal.TryParse(input, out var amount) || amount <= 0) return;
        var method = PickMethod(false, out _);
        if (method == null) return;
        await _svc.AddBalanceAsync(_member.Id, amount, method.Id);
        _ = _svc.GetMemberAsync(_member.Id);
    }

    private async void BtnWithdraw_Click(object sender, RoutedEventArgs e)
    {
        var input = DarkInputBox.Show($"Amount to withdraw ({_svc.CurrentCurrencyCode}):", "Withdraw", "");
        if (!decimal.TryParse(input, out var amount) || amount <= 0) return;
        var method = PickMethod(false, out _);
        if (method == null) return;
        var reason = DarkInputBox.Show("Reason (optional):", "Withdraw", "");
        await _svc.WithdrawBalanceAsync(_member.Id, amount, method.Id, reason ?? "");
        _ = _svc.GetMemberAsync(_member.Id);
    }

    private async void BtnAddTime_Click(object sender, RoutedEventArgs e)
    {
        var win = new AddTimeCreditWindow(_timeCreditPresets.ToList(), _svc.CurrentCurrencyCode,
            _topUpMethods.Where(p => p.IsActive).ToList()) { Owner = this };
        if (win.ShowDialog() != true) return;
        await _svc.AddTimeCreditAsync(_member.Id, win.Amount, win.IsPaid, win.Notes ?? "", win.PaymentMethodId);
        LoadBill();
    }

    private async void BtnLock_Click(object sender, RoutedEventArgs e)
    {
        await _svc.SetMemberLockedAsync(_member.Id, !_member.IsLocked);
        _ = _svc.GetMemberAsync(_member.Id);
    }

    private async void BtnSetGroup_Click(object sender, RoutedEventArgs e)
    {
        if (CmbGroup.SelectedItem is not UserGroup group || group.Id == _member.UserGroupId) return;
        await _svc.SetMemberUserGroupAsync(_member.Id, group.Id);
    }

    private async void ChkLeaderboardOptOut_Click(object sender, RoutedEventArgs e)
    {
        await _svc.AdminSetLeaderboardOptOutAsync(_member.Id, ChkLeaderboardOptOut.IsChecked == true);
        // The server sends no reply to this one, so the member is read back.
        _ = _svc.GetMemberAsync(_member.Id);
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        _ = _svc.GetMemberAsync(_member.Id);
        LoadAll();
    }

    // ── Pay all ───────────────────────────────────────────────────────────

    private void BtnPayAll_Click(object sender, RoutedEventArgs e)
    {
        if (_userSessionPending || _timeCreditsPending)
        {
            AdminToast.Show("The bill is still loading.", isError: true);
            return;
        }
        if (!_svc.IsConnected)
        {
            AdminToast.Show("Not connected to server — cannot process payment.", isError: true);
            return;
        }

        var currency = _svc.CurrentCurrencyCode;
        var cart = PaymentCartBuilder.BuildCart(_member, _userSession, _timeCredits,
            ChkDeductBalance.IsChecked == true, currency);
        if (cart.Count == 0)
        {
            AdminToast.Show("No unpaid items found.");
            return;
        }

        var nonBalance = _topUpMethods.Where(p => p.IsActive && p.Type != PaymentMethodType.Balance).ToList();
        var balanceMethod = _cache.PaymentMethods.Data?.FirstOrDefault(p => p.Type == PaymentMethodType.Balance)
                            ?? new PaymentMethod { Name = "Balance", Type = PaymentMethodType.Balance };
        var dlg = new PayAllPendingDialog(cart, nonBalance, balanceMethod, currency) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        PayItems(dlg.ConfirmedItems, currency);
    }

    /// <summary>
    /// Marks each confirmed line paid with its own payment method, in the cart's order, then
    /// settles a guest and reads the member and the bill back.
    /// </summary>
    private void PayItems(List<PayCartItem> items, string currency)
    {
        var id = _member.Id;
        _svc.MuteSuccessToasts = true;
        foreach (var item in items)
        {
            int methodId = Math.Max(0, item.SelectedPaymentMethodId);
            switch (item.Category)
            {
                case "Sessions":
                    _svc.MarkSessionPaidAsync(item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.TimeBalanceUsed, item.UnusedAmount);
                    break;
                case "Products":
                    _svc.MarkProductPaidAsync(id, item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.DiscountUsed, item.DiscountOfferId);
                    break;
                case "Time Credits":
                    _svc.MarkTimeCreditPaidAsync(id, item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.TimeBalanceUsed, item.OriginalAmount);
                    break;
                case "Offers":
                    _svc.MarkOfferPaidAsync(item.ItemId, methodId, item.BalanceUsed);
                    break;
                case "Negative Balance":
                    _svc.AddBalanceAsync(id, item.ChargeAmount, methodId);
                    break;
            }
        }

        if (_member.IsGuest)
            _svc.SettleGuestOnPayAllAsync(id);
        _svc.DismissDebtorAsync(id);
        // As in the debts pay window: the tab is closed only when the member is not playing.
        bool playing = _cache.Computers.Data?.Any(c => c.ActiveMemberId == id && c.Status == ComputerStatus.InUse) == true;
        if (!playing)
            _svc.RefreshUserSessionAsync(id);
        _ = _svc.GetMemberAsync(id);

        AdminToast.Show($"Paid {MoneyFormatter.Format(items.Sum(i => i.ChargeAmount), currency)} for {_member.Username}.");
        _ = Task.Delay(1500).ContinueWith(_ =>
        {
            try { Dispatcher.Invoke(() => _svc.MuteSuccessToasts = false); }
            catch { /* dispatcher may be gone during app shutdown */ }
        });
        LoadBill();
    }

    // ── Offers ────────────────────────────────────────────────────────────

    private async void BtnAssignOffer_Click(object sender, RoutedEventArgs e)
    {
        List<OfferPackage> packages;
        try { packages = (await _cache.OfferPackages.GetAsync()).Where(p => p.IsActive).ToList(); }
        catch (TimeoutException) { AdminToast.Show("Could not load the offer packages.", isError: true); return; }
        if (packages.Count == 0) { AdminToast.Show("No active offer packages.", isError: true); return; }

        var cur = _svc.CurrentCurrencyCode;
        var choice = DarkInputBox.Show(
            "Offer number:\n" + string.Join("\n", packages.Select((p, i) =>
                $"{i + 1}. {p.Name} ({(p.Price > 0 ? MoneyFormatter.Format(p.Price, cur) : "free")})")),
            "Assign offer", "1");
        if (!int.TryParse(choice, out int idx) || idx < 1 || idx > packages.Count) return;
        var pkg = packages[idx - 1];

        // -1 is a free offer, 0 pay later, a method id paid now.
        int paymentMethodId = -1;
        if (pkg.Price > 0)
        {
            var method = PickMethod(true, out bool payLater);
            if (method == null && !payLater) return;
            paymentMethodId = payLater ? 0 : method!.Id;
        }

        _offersPending = true;
        await _svc.AssignOfferToMemberAsync(_member.Id, pkg.Id, paymentMethodId);
        LoadBill();
    }

    // ── Notes ─────────────────────────────────────────────────────────────

    private async void BtnAddNote_Click(object sender, RoutedEventArgs e)
    {
        var text = TxtNewNote.Text.Trim();
        if (text.Length == 0) return;
        // The server answers with the member's full note list.
        await _svc.AddMemberNoteAsync(new MemberNote { MemberId = _member.Id, Note = text });
        TxtNewNote.Text = "";
    }

    private async void BtnClearNotes_Click(object sender, RoutedEventArgs e)
    {
        if (_notes.Count == 0) return;
        if (!DarkMessageBox.Confirm($"Delete all notes of '{_member.Username}'?", "Clear notes")) return;
        await _svc.ClearMemberNotesAsync(_member.Id);
        // Clearing sends no list back, so the (now empty) list is read again.
        _notesPending = true;
        _ = _svc.GetMemberNotesAsync(_member.Id);
    }
}
