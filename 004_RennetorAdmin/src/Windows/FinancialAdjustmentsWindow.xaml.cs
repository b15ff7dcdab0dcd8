using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Admin.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

using System.Windows.Input;



namespace Rennetor.Admin.Windows;

public partial class FinancialAdjustmentsWindow : Window
{
    /// In solar mode the Persian pickers replace the native DatePickers.
    /// Their selections are copied back into the DatePickers, so the
    /// query always reads DpFrom / DpTo.
    private void ApplyCalendarLanguage(string cal)
    {
        // CalendarChanged may be raised off the UI thread, so visibility changes are marshalled to
        // this window's dispatcher.
        Dispatcher.Invoke(() =>
        {
            bool solar = cal == "Solar";
            DpFrom.Visibility = solar ? Visibility.Collapsed : Visibility.Visible;
            DpTo.Visibility   = solar ? Visibility.Collapsed : Visibility.Visible;
            PdpFrom.Visibility = solar ? Visibility.Visible : Visibility.Collapsed;
            PdpTo.Visibility   = solar ? Visibility.Visible : Visibility.Collapsed;
            if (solar)
            {
                // Copies the native dates into the Persian pickers so switching to solar shows the
                // current range; the reverse direction happens in the SelectedDateChanged
                // handlers.
                if (DpFrom.SelectedDate.HasValue) PdpFrom.SelectedDate = DpFrom.SelectedDate;
                if (DpTo.SelectedDate.HasValue)   PdpTo.SelectedDate   = DpTo.SelectedDate;
            }
        });
    }

    private void PdpFrom_SelectedDateChanged(object sender, RoutedEventArgs e)
    {
        // A cleared Persian picker does not clear DpFrom, so the query keeps the previous start
        // date.
        if (PdpFrom.SelectedDate.HasValue) DpFrom.SelectedDate = PdpFrom.SelectedDate;
    }

    private void PdpTo_SelectedDateChanged(object sender, RoutedEventArgs e)
    {
        if (PdpTo.SelectedDate.HasValue) DpTo.SelectedDate = PdpTo.SelectedDate;
    }

 

    private readonly AdminService _svc;
    private readonly ObservableCollection<Row> _rows = new();
    private FinancialReportPayload? _last;

    /// Auto-refresh control. Default behavior on admin actions:
    /// once Search has been clicked, any success ping from the
    /// server re-runs the query — so the admin sees the row move
    /// to Paid / the total bump after a session end / product
    /// pay, without having to hit Search again.
    private bool _hasSearched;

    public FinancialAdjustmentsWindow(AdminService svc)
    {
        InitializeComponent();
        _svc = svc;
        Grid.ItemsSource = _rows;

        // Default range: last 30 days.
        DpFrom.SelectedDate = DateTime.Today.AddDays(-30);
        DpTo.SelectedDate   = DateTime.Today;

        _svc.FinancialAdjustmentsReceived += OnData;
        _svc.SuccessMessage += OnServerSuccess;
        // Populate the member search list.
        _svc.MemberListReceived += OnMemberList;
        // Subscriptions are made before the request so the member list cannot arrive unheard.
        _svc.GetMemberListAsync();

        // Calendar display follows its own localization setting.
        ApplyCalendarLanguage(CalendarHelper.Current);
        CalendarHelper.CalendarChanged += ApplyCalendarLanguage;
    }

    private void OnMemberList(List<Member> members)
    {
        Application.Current?.Dispatcher.Invoke(() => MemberSearch.ItemsSource = members);
    }

    /// Fires when a member is chosen from the dropdown — re-filter
    /// to that member's rows only.
    private void MemberSearch_MemberChosen(object sender, RoutedEventArgs e)
    {
        // The IsLoaded check skips rebuilds triggered while the window is still being constructed.
        if (IsLoaded) Rebuild();
    }

    private Task Search()
    {
        var member = MemberSearch.SelectedMember;
        if (member is null)
        {
            AdminToast.Show("Select a member first.", isError: true);
            return Task.CompletedTask;
        }
        // Set before the request is sent, so auto-refresh is armed even if this first query never
        // returns data.
        _hasSearched = true;

        // Time of day is stripped from the start so the range begins at midnight; an empty picker
        // falls back to the same 30-day default the constructor sets.
        var from = (DpFrom.SelectedDate ?? DateTime.Today.AddDays(-30)).Date;
        // The end is pushed to 23:59:59 of the chosen day so records from the whole last day are
        // included; e.g. To = 5 Jan gives 5 Jan 23:59:59. Anything in the final second after that
        // is outside the range.
        var to   = (DpTo.SelectedDate   ?? DateTime.Today).Date.AddDays(1).AddSeconds(-1);
        return _svc.GetFinancialAdjustmentsAsync(member.Id, from, to);
    }

    private void OnData(FinancialReportPayload payload)
    {
        // Service events can arrive on a background thread; the payload is stored and the grid
        // rebuilt on the UI thread.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            _last = payload;
            Rebuild();
        });
    }

    /// Auto-refresh: re-run Search whenever the server reports a
    /// successful mutation — but only after the admin has called
    /// Search at least once in this window's lifetime.
    private void OnServerSuccess(string msg)
    {
        // Any success message from the service triggers this, including ones unrelated to this
        // window, once a search has been run.
        if (!_hasSearched) return;
        // The Search task is discarded, so a failed refresh is not surfaced here; if no member is
        // selected at that moment Search shows the "Select a member first" toast instead of
        // refreshing.
        Application.Current?.Dispatcher.Invoke(() => _ = Search());
    }

    private void Rebuild()
    {
        _rows.Clear();
        // Before the first response there is nothing to show; the grid stays empty.
        if (_last is null) return;
        var cur = _svc.CurrentCurrencyCode;
        // The filter compares against the ComboBoxItem text, so the labels in the XAML must match
        // the strings used below exactly.
        var type = (CmbType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
        // Member-scoped lookup: only include rows for the picked
        // member when a specific one is selected.
        int? memberId = MemberSearch.SelectedMember?.Id;

        var built = new List<Row>();

        // Sessions
        if (type is "All" or "Sessions")
        {
            foreach (var s in _last.Sessions)
            {
                built.Add(new Row
                {
                    Entity    = "session",
                    Id        = s.Id,
                    TypeLabel = "Session",
                    Member    = s.DisplayMemberName,
                    Detail    = $"PC-{s.ComputerNumber:D2} · {s.Type}",
                    Amount    = s.TotalCost,
                    AmountDisplay = MoneyFormatter.Format(s.TotalCost, cur),
                    Status    = s.IsVoid ? "Voided" : (s.IsPaid ? "Paid" : "Unpaid"),
                    AddedDate = s.StartTime, // sessions carry no separate
                                             // "added" timestamp; the
                                             // start time is the record's
                                             // creation moment.
                    PayDate   = s.IsPaid ? s.DatePaid : null,
                    CanEditDate = s.IsPaid && !s.IsVoid,
                    CanVoid   = !s.IsVoid,
                    MemberId  = s.MemberId
                });
            }
        }

        // Products
        if (type is "All" or "Products")
        {
            foreach (var p in _last.StandaloneProducts)
            {
                built.Add(new Row
                {
                    Entity    = "product",
                    Id        = p.Id,
                    TypeLabel = "Product",
                    Member    = string.IsNullOrWhiteSpace(p.MemberUsername) ? "Guest" : p.MemberUsername,
                    Detail    = $"{p.Quantity}× {p.ProductName}",
                    Amount    = p.NetPrice,
                    AmountDisplay = MoneyFormatter.Format(p.NetPrice, cur),
                    Status    = p.IsVoid ? "Voided" : (p.IsPaid ? "Paid" : "Unpaid"),
                    AddedDate = p.AddedAt,
                    PayDate   = p.IsPaid ? p.PaidAt : null,
                    CanEditDate = p.IsPaid && !p.IsVoid,
                    CanVoid   = !p.IsVoid && p.MemberId.HasValue,
                    MemberId  = p.MemberId
                });
            }
        }

        // Time credits
        if (type is "All" or "Time Credits")
        {
            foreach (var c in _last.TimeCredits)
            {
                built.Add(new Row
                {
                    Entity    = "timecredit",
                    Id        = c.Id,
                    TypeLabel = "Time Credit",
                    Member    = c.MemberUsername,
                    Detail    = $"{MoneyFormatter.Format(c.Amount, cur)} credit",
                    Amount    = c.Amount,
                    AmountDisplay = MoneyFormatter.Format(c.Amount, cur),
                    Status    = c.IsVoided ? "Voided" : (c.IsPaid ? "Paid" : "Unpaid"),
                    AddedDate = c.AddedAt,
                    PayDate   = c.IsPaid ? c.PaidAt : null,
                    CanEditDate = c.IsPaid && !c.IsVoided,
                    CanVoid   = !c.IsVoided,
                    MemberId  = c.MemberId
                });
            }
        }

        // Member offers (offers activated on a member).
        if (type is "All" or "Offers")
        {
            foreach (var o in _last.Offers)
            {
                built.Add(new Row
                {
                    Entity = "offer",
                    Id = o.Id,
                    TypeLabel = "Offer",
                    Member = o.MemberUsername,
                    Detail = o.OfferPackageName,
                    Amount = o.AssignedPrice,
                    AmountDisplay = MoneyFormatter.Format(o.AssignedPrice, cur),
                    Status = o.IsVoid ? "Voided" : (o.IsPaid ? "Paid" : "Unpaid"),
                    AddedDate = DateTime.TryParse(o.AssignedAt, out var addedAt) ? addedAt : null,
                    PayDate = o.IsPaid ? o.PaidAt : null,
                    CanEditDate = o.IsPaid && !o.IsVoid,
                    CanVoid = !o.IsVoid,
                    MemberId = o.MemberId,
                });
            }
        }

        // Balance transactions — top-ups, withdrawals, and the
        // spend-from-balance lines written on session / product
        // payment. Cost is surfaced as-is. Voidable for top-ups
        // and withdrawals only — never usages.
        if (type is "All" or "Balance")
        {
            foreach (var t in _last.BalanceTransactions)
            {
                // Only these two action codes can be voided; every "used" line and transfers stay
                // non-voidable, and unknown codes fall into the same group.
                bool isRevertible = t.Action is "balance_topup" or "balance_withdrawn";
                built.Add(new Row
                {
                    Entity    = "balance",
                    Id        = t.Id,
                    TypeLabel = "Balance",
                    Member    = t.MemberUsername,
                    Detail    = BalanceLabel(t.Action),
                    Amount    = t.Cost,
                    AmountDisplay = MoneyFormatter.Format(t.Cost, cur),
                    // Show "Voided" only for voided rows, otherwise a
                    // dash so the column doesn't shout "Paid" at every
                    // balance entry.
                    Status    = t.IsVoid ? "Voided" : "—",
                    AddedDate = t.DateTime,
                    PayDate   = t.DateTime, // balance entries have one
                                            // timestamp; it doubles as
                                            // the pay moment so the
                                            // pay-date edit can correct
                                            // a wrong-date entry.
                    CanEditDate = !t.IsVoid,
                    CanVoid   = isRevertible && !t.IsVoid,
                    MemberId  = t.MemberId
                });
            }
        }


        IEnumerable<Row> filtered = built;
        // Filtering by member happens after every row is built, so a member picked from the
        // dropdown narrows the last payload without a new server query.
        if (memberId.HasValue)
            filtered = filtered.Where(r => r.MemberId == memberId.Value);

        // Newest first, capped at 100.
        foreach (var r in filtered.OrderByDescending(r => r.PayDate ?? r.AddedDate ?? DateTime.MinValue).Take(100))
            _rows.Add(r);
    }

    private static string BalanceLabel(string action) => action switch
    {
        "balance_topup"        => "Top-up",
        "balance_withdrawn"    => "Withdraw",
        "balance_used_session" => "Used · Session",
        "balance_used_product" => "Used · Product",
        "balance_used_credit"  => "Used · Time Credit",
        "balance_transfer"     => "Transfer",
        // Pass the raw action through for any unrecognized codes
        // so the admin still sees SOMETHING meaningful in the column.
        _ => action,
    };

    private void BtnSearch_Click(object sender, RoutedEventArgs e) => _ = Search();
    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // SelectionChanged fires during InitializeComponent when SelectedIndex="0" is applied,
        // before _rows is bound, so the IsLoaded check is needed.
        if (IsLoaded) Rebuild();
    }

    private void BtnEditDate_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row r) return;
        // Rows without a pay date start the prompt at the current moment.
        var current = r.PayDate ?? DateTime.Now;
        var newDate = PromptForDate(current);
        if (newDate is null) return;
        // The call is fire-and-forget; the grid updates only through the success-triggered
        // re-search, so nothing changes here if the server rejects the date.
        _ = _svc.UpdateFinancialDateAsync(r.Entity, r.Id, newDate.Value);
    }

    private void BtnVoid_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row r) return;

        // Used in the confirmation text, e.g. "Time Credit" becomes "time credit".
        string kindLabel = r.TypeLabel.ToLower();
        bool ok = DarkDialog.Confirm(
            $"Void this {kindLabel} ({r.AmountDisplay})?\n\n" +
            $"Any balance/bonus/stock reversal will be applied. " +
            $"For a voided top-up, bonus/cashback is NOT auto-reversed.",
            "Void transaction",
            owner: this);
        if (!ok) return;

        // Products, time credits and offers are voided per member, so
        // rows without a member are skipped for those kinds.
        switch (r.Entity)
        {
            case "session":
                _ = _svc.VoidSessionAsync(r.Id, "Financial adjustment");
                break;
            // The when guards mirror CanVoid; a product, time credit or offer row without a member
            // falls through every case and nothing is sent.
            case "product" when r.MemberId.HasValue:
                _ = _svc.VoidProductAsync(r.MemberId.Value, r.Id, "Financial adjustment");
                break;
            case "timecredit" when r.MemberId.HasValue:
                _ = _svc.VoidTimeCreditAsync(r.Id, r.MemberId.Value, "Financial adjustment");
                break;
            case "offer" when r.MemberId.HasValue:
                _ = _svc.VoidMemberOfferAsync(r.Id, r.MemberId.Value, "Financial adjustment");
                break;
            case "balance":
                // Balance transactions have their own void call.
                _ = _svc.VoidBalanceTransactionAsync(r.Id);
                break;
        }
    }

    /// Lightweight modal asking for a fresh date+time. Returns null if
    /// the admin cancelled.
    private DateTime? PromptForDate(DateTime initial)
    {
        var dlg = new Window
        {
            Title  = "Edit pay-date",
            Width  = 300, Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner  = this,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromRgb(22, 20, 42))
        };
        var panel = new StackPanel { Margin = new Thickness(16) };

        // Pick the current calendar flavour — Solar shows the Persian
        // date picker, otherwise the plain DatePicker is used.
        bool solar = CalendarHelper.Current == "Solar";

        panel.Children.Add(new TextBlock
        {
            Text = "DATE", Foreground = new SolidColorBrush(Color.FromRgb(162, 159, 189)),
            FontSize = 10, FontWeight = FontWeights.Bold
        });
        var dp = new DatePicker
        {
            SelectedDate = initial.Date,
            Margin = new Thickness(0, 2, 0, 10),
        };
        var pdp = new Rennetor.Controls.PersianDateTextBox
        {
            SelectedDate = initial.Date,
            Margin = new Thickness(0, 2, 0, 10),
        };
        // Both pickers are built and seeded, but only the one for the current calendar is added;
        // the Save handler must read the same one.
        panel.Children.Add(solar ? (UIElement)pdp : dp);

        panel.Children.Add(new TextBlock
        {
            Text = "TIME (HH:mm)",
            Foreground = new SolidColorBrush(Color.FromRgb(162, 159, 189)),
            FontSize = 10, FontWeight = FontWeights.Bold
        });
        var tb = new TextBox { Text = initial.ToString("HH:mm"), Margin = new Thickness(0, 2, 0, 12) };
        panel.Children.Add(tb);

        DateTime? result = null;
        var save = new Button
        {
            Content = "Save",
            Padding = new Thickness(12, 6, 12, 6),
            Background = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
            Foreground = Brushes.White, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        save.Click += (_, __) =>
        {
            // Read the picker that is shown in the dialog.
            var picked = solar ? pdp.SelectedDate : dp.SelectedDate;
            // With no date chosen Save does nothing and the dialog stays open.
            if (picked is null) return;
            var parts = (tb.Text ?? "").Trim().Split(':');
            int h = 0, m = 0;
            // Text that is not exactly "H:M" leaves both at 0, so a malformed time silently
            // becomes midnight rather than being rejected.
            if (parts.Length == 2) { int.TryParse(parts[0], out h); int.TryParse(parts[1], out m); }
            // Out-of-range hour or minute keeps the dialog open with no message; the result stays
            // null.
            if (h < 0 || h > 23 || m < 0 || m > 59) return;
            result = picked.Value.Date.AddHours(h).AddMinutes(m);
            dlg.DialogResult = true;
        };
        panel.Children.Add(save);

        dlg.Content = panel;
        dlg.ShowDialog();
        return result;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Every handler added in the constructor is removed here; without this the service and
        // CalendarHelper would keep the closed window alive and keep re-running its queries.
        _svc.FinancialAdjustmentsReceived -= OnData;
        _svc.SuccessMessage -= OnServerSuccess;
        _svc.MemberListReceived -= OnMemberList;
        CalendarHelper.CalendarChanged -= ApplyCalendarLanguage;
        // Gives focus back to the owner window, which does not always regain it after a borderless
        // child closes.
        Owner?.Activate();
        base.OnClosed(e);
    }

    private class Row
    {
        public string Entity { get; set; } = "";
        public int Id { get; set; }
        public string TypeLabel { get; set; } = "";
        public string Member { get; set; } = "";
        public string Detail { get; set; } = "";
        public decimal Amount { get; set; }
        public string AmountDisplay { get; set; } = "";
        public string Status { get; set; } = "";
        /// When the transaction/usage record itself was created — sessions
        /// have no creation timestamp of their own so their start time is
        /// used. Shown localized via CalendarHelper.
        public DateTime? AddedDate { get; set; }
        public string AddedDateDisplay => AddedDate.HasValue
            ? CalendarHelper.Format(AddedDate.Value, "fullt") : "—";
        public DateTime? PayDate { get; set; }
        public bool CanEditDate { get; set; }
        public bool CanVoid { get; set; }
        public string PayDateDisplay => PayDate.HasValue ? CalendarHelper.Format(PayDate.Value, "fullt") : "—";
        public int? MemberId { get; set; }
    }
}
