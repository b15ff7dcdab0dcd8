/*
 * Builds a two-step financial report screen. On the configure step the user picks a date range,
 * times and report sections. The generate command checks these inputs and asks AdminService for
 * report data. The data event then turns the reply into one self-contained HTML page styled by the
 * embedded stylesheet. The request and the reply are linked only through fields saved when the
 * request is sent (range and section flags). BuildHtml sorts records into paid, unpaid and voided
 * buckets with the static bucket helpers, then appends chip groups and tables in a fixed order.
 * Cleanup detaches the two service event handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rennetor.Admin.Services;
using Rennetor.Controls;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels
{
    /// <summary>
    /// The Set helper inherited from BaseViewModel returns a bool that CurrentStep's setter uses to
    /// decide whether to raise its derived notifications. The other properties ignore that result
    /// and raise CanGenerate themselves.
    /// </summary>
    public class ReportsViewModel : BaseViewModel
    {
        /// <summary>
        /// Performs the fetch and raises the data and error events. The handlers are attached in
        /// the constructor and must be detached again in Cleanup.
        /// </summary>
        private readonly AdminService _svc;
        /// <summary>
        /// Both ends default to today, so an untouched form asks for today from 00:00 to 23:59.
        /// </summary>
        private DateTime _dateFrom = DateTime.Today;
        private DateTime _dateTo = DateTime.Today;
        private bool _isLoading;
        /// <summary>
        /// Shown until the first Generate. Validation failures, progress, errors and the final
        /// summary all replace it.
        /// </summary>
        private string _status = "Choose a date range and click Generate.";

        /// <summary>
        /// Holds the last built page, where null means no report. It is written directly rather
        /// than through Set, so every assignment is followed by explicit OnPropertyChanged calls
        /// for HasReport and GeneratedHtml.
        /// </summary>
        private string? _generatedHtml;

        public DateTime DateFrom    { get => _dateFrom;    set => Set(ref _dateFrom, value); }
        public DateTime DateTo      { get => _dateTo;      set => Set(ref _dateTo, value); }
        /// <summary>
        /// Kept as free text. It is only checked by IsValidTime when Generate runs, not while it is
        /// typed.
        /// </summary>
        private string _timeFrom = "00:00";
        public string TimeFrom { get => _timeFrom; set => Set(ref _timeFrom, value); }

        private string _timeTo = "23:59";
        public string TimeTo { get => _timeTo; set => Set(ref _timeTo, value); }
        /// <summary>
        /// Passed unchanged to GetFinancialReportAsync as its third argument. Nothing else in this
        /// class reads it, and BuildHtml applies its own paid-date and voided-date rules either
        /// way.
        /// </summary>
        private bool _usePaidVoidDate = true;
        public bool UsePaidVoidDate { get => _usePaidVoidDate; set => Set(ref _usePaidVoidDate, value); }
        /// <summary>
        /// Read when the data arrives, not when the request is sent, so toggling it during a fetch
        /// changes the result. When true, offers with a SourceCashbackMemberOfferId are removed
        /// before any bucket, chip or table sees them.
        /// </summary>
        private bool _excludeCashbackOffers = true;
        public bool ExcludeCashbackOffers { get => _excludeCashbackOffers; set => Set(ref _excludeCashbackOffers, value); }

        /// <summary>
        /// Also re-raises CanGenerate, because a running fetch must disable the Generate button,
        /// and finishing one must enable it again.
        /// </summary>
        public bool IsLoading       { get => _isLoading; set { Set(ref _isLoading, value); OnPropertyChanged(nameof(CanGenerate)); } }
        public string Status        { get => _status; set => Set(ref _status, value); }
        /// <summary>
        /// Flips to true only once OnReportDataReceived stores a page. Generate sets the field back
        /// to null before each new fetch.
        /// </summary>
        public bool HasReport       => _generatedHtml != null;
        public string? GeneratedHtml => _generatedHtml;

        // ── Wizard step (two pages: configure → result) ──
        private ReportsStep _currentStep = ReportsStep.Configure;
        /// <summary>
        /// Switches between the configure page and the result page. Generate moves to Result at
        /// once, before any data has arrived, so the result page must handle HasReport being false
        /// while IsLoading is true.
        /// </summary>
        public ReportsStep CurrentStep
        {
            get => _currentStep;
            // The extra notifications run only when Set reports a change, so IsConfigureStep and
            // IsResultStep are re-raised only on a real step switch.
            set { if (Set(ref _currentStep, value)) { OnPropertyChanged(nameof(IsConfigureStep)); OnPropertyChanged(nameof(IsResultStep)); } }
        }
        public bool IsConfigureStep => _currentStep == ReportsStep.Configure;
        public bool IsResultStep    => _currentStep == ReportsStep.Result;

        // ── Colored card/chip stylesheet (dark violet theme) ──
        private const string ReportCss = @"
  :root{
    --bg-base:#0A0912; --surface-card:#16142A; --surface-2:#1E1B36; --surface-accent:#241F44;
    --border-faint:#201C38; --border-steel:#2A2748;
    --text-hi:#F4F3FB; --text-mid:#A29FBD; --text-soft:#CFCDE0; --text-lo:#6E6A8C;
    --violet:#7C5CFF; --violet-300:#B6A8FF; --green:#2BE08B;
    --success:#2BE08B; --danger:#FF5470; --warning:#FFB02E;
    --font-ui:'Segoe UI',system-ui,-apple-system,'Manrope',sans-serif;
    --font-mono:'Cascadia Code',Consolas,ui-monospace,monospace;
  }
  *{box-sizing:border-box}
  body{font-family:var(--font-ui);background:var(--bg-base);color:var(--text-mid);
    margin:0;padding:28px 22px;-webkit-font-smoothing:antialiased;font-size:13px;line-height:1.5}
  .wrap{max-width:1080px;margin:0 auto}
  .header{position:relative;background:var(--surface-2);border:1px solid var(--border-faint);
    border-radius:10px;padding:22px 26px 20px;margin-bottom:22px;overflow:hidden}
  .header::before{content:'';position:absolute;inset:0 0 auto 0;height:3px;
    background:linear-gradient(120deg,#7C5CFF 0%,#2BE08B 100%)}
  .brand{display:flex;align-items:center;gap:9px;margin-bottom:14px}
  .brand .mark{width:22px;height:22px;border-radius:6px;
    background:linear-gradient(135deg,#7C5CFF,#2BE08B);
    display:flex;align-items:center;justify-content:center;font-weight:800;font-size:13px;color:#07060D}
  .brand .name{font-weight:700;font-size:15px;color:var(--text-hi);letter-spacing:.01em}
  .brand .sub{font-size:11px;font-weight:700;color:var(--violet-300);text-transform:uppercase;letter-spacing:.08em}
  .header h1{margin:0;font-size:24px;font-weight:700;color:var(--text-hi);letter-spacing:-.01em}
  .header .meta{margin:7px 0 0;font-size:12px;color:var(--text-mid);font-family:var(--font-mono);letter-spacing:.01em}
  .header .meta b{color:var(--text-hi);font-weight:600}
  .cards{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin-bottom:26px}
  .card{position:relative;background:var(--surface-card);border:1px solid var(--border-faint);
    border-radius:8px;padding:15px 16px;overflow:hidden}
  .card::before{content:'';position:absolute;left:0;top:12px;bottom:12px;width:3px;
    border-radius:0 3px 3px 0;background:var(--border-steel)}
  .card.accent::before{background:var(--violet)}
  .card.good::before{background:var(--green)}
  .card.warn::before{background:var(--warning)}
  .card.bad::before{background:var(--danger)}
  .card .val{font-size:23px;font-weight:700;color:var(--text-hi);
    font-family:var(--font-mono);font-variant-numeric:tabular-nums;line-height:1.15}
  .card.good .val{color:var(--green)} .card.warn .val{color:var(--warning)} .card.bad .val{color:var(--danger)}
  .card .lbl{font-size:10px;font-weight:700;color:var(--text-mid);text-transform:uppercase;letter-spacing:.06em;margin-top:5px}
  .chips{display:grid;grid-template-columns:repeat(4,1fr);gap:12px;margin-bottom:22px}
  .chip{position:relative;background:var(--surface-card);border:1px solid var(--border-faint);
    border-radius:8px;padding:13px 15px;overflow:hidden}
  .chip::before{content:'';position:absolute;left:0;top:12px;bottom:12px;width:3px;
    border-radius:0 3px 3px 0;background:var(--border-steel)}
  .chip.accent::before{background:var(--violet)}
  .chip.good::before{background:var(--green)}
  .chip.bad::before{background:var(--danger)}
  .chip-hd{font-size:10px;font-weight:700;color:var(--text-mid);text-transform:uppercase;letter-spacing:.06em;margin-bottom:9px}
  .chip-nums{display:grid;grid-template-columns:repeat(2,1fr);gap:8px}
  .chip-num{display:flex;flex-direction:column;gap:2px}
  .chip-num .val{font-size:16px;font-weight:700;color:var(--text-hi);
    font-family:var(--font-mono);font-variant-numeric:tabular-nums;line-height:1.15}
  .chip.good .chip-num .val{color:var(--green)} .chip.bad .chip-num .val{color:var(--danger)}
  .chip-num .lbl{font-size:9px;font-weight:700;color:var(--text-mid);text-transform:uppercase;letter-spacing:.05em}
  h2{display:flex;align-items:center;gap:9px;font-size:11px;font-weight:700;color:var(--text-hi);
    text-transform:uppercase;letter-spacing:.08em;margin:30px 0 12px;padding-bottom:9px;border-bottom:1px solid var(--border-faint)}
  h2::before{content:'';width:8px;height:8px;border-radius:2px;background:linear-gradient(135deg,#7C5CFF,#2BE08B);flex:none}
  table{width:100%;border-collapse:collapse;background:var(--surface-card);
    border:1px solid var(--border-faint);border-radius:8px;overflow:hidden;margin-bottom:8px}
  thead th{background:var(--surface-accent);color:var(--text-mid);padding:10px 13px;text-align:left;
    font-size:10px;font-weight:700;text-transform:uppercase;letter-spacing:.05em;border-bottom:1px solid var(--border-steel)}
  td{padding:9px 13px;font-size:12.5px;color:var(--text-soft);border-bottom:1px solid var(--border-faint)}
  tbody tr:last-child td{border-bottom:none}
  tbody tr:hover td{background:var(--surface-2)}
  .right{text-align:right}
  .num{font-family:var(--font-mono);font-variant-numeric:tabular-nums;color:var(--text-hi)}
  .member{color:var(--violet-300);font-weight:600}
  .pc{font-family:var(--font-mono);font-size:11.5px;color:var(--text-mid)}
  .muted{color:var(--text-lo)}
  .pill{display:inline-flex;align-items:center;gap:5px;font-size:10.5px;font-weight:700;padding:3px 9px;border-radius:4px;letter-spacing:.02em}
  .pill::before{content:'';width:6px;height:6px;border-radius:50%;background:currentColor}
  .paid{color:var(--success);background:rgba(43,224,139,.13)}
  .unpaid{color:var(--danger);background:rgba(255,84,112,.13)}
  .voided{color:var(--text-lo);background:rgba(110,106,140,.14)}
  .type{font-size:10.5px;font-weight:600;color:var(--text-mid)}
  .foot{margin-top:24px;padding-top:14px;border-top:1px solid var(--border-faint);
    font-size:11px;color:var(--text-lo);font-family:var(--font-mono)}
";
        /// <summary>
        /// Holds the section flags captured by the last valid Generate. BuildHtml receives it when
        /// the data event fires, so changing checkboxes during a fetch does not affect the report
        /// being built.
        /// </summary>
        private ReportSections _selectedSections = ReportSections.All;

        /// <summary>
        /// All eight sections start ticked. Each has its own field so that CanGenerate and the flag
        /// rebuild in Generate can read them directly.
        /// </summary>
        private bool _includeSummaryCards = true;
        private bool _includeSessionTypeBreakdown = true;
        private bool _includePaymentMethodBreakdown = true;
        private bool _includeSessionDetails = true;
        private bool _includeProductsSold = true;
        private bool _includeBalanceTransactions = true;
        private bool _includeTimeCredits = true;
        private bool _includeOffers = true;

        /// <summary>
        /// Each section setter also re-raises CanGenerate, since clearing the last ticked box must
        /// disable Generate and ticking one must enable it again.
        /// </summary>
        public bool IncludeSummaryCards            { get => _includeSummaryCards;            set { Set(ref _includeSummaryCards, value);            OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeSessionTypeBreakdown    { get => _includeSessionTypeBreakdown;    set { Set(ref _includeSessionTypeBreakdown, value);    OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludePaymentMethodBreakdown  { get => _includePaymentMethodBreakdown;  set { Set(ref _includePaymentMethodBreakdown, value);  OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeSessionDetails          { get => _includeSessionDetails;          set { Set(ref _includeSessionDetails, value);          OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeProductsSold            { get => _includeProductsSold;            set { Set(ref _includeProductsSold, value);            OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeBalanceTransactions     { get => _includeBalanceTransactions;     set { Set(ref _includeBalanceTransactions, value);     OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeTimeCredits             { get => _includeTimeCredits;             set { Set(ref _includeTimeCredits, value);             OnPropertyChanged(nameof(CanGenerate)); } }
        public bool IncludeOffers                  { get => _includeOffers;                  set { Set(ref _includeOffers, value);                  OnPropertyChanged(nameof(CanGenerate)); } }

        /// <summary>
        /// True only when no fetch is running and at least one of the eight sections is ticked. For
        /// example, with all eight false, or with IsLoading true, the result is false.
        /// </summary>
        public bool CanGenerate => !_isLoading && (
            _includeSummaryCards || _includeSessionTypeBreakdown || _includePaymentMethodBreakdown ||
            _includeSessionDetails || _includeProductsSold || _includeBalanceTransactions ||
            _includeTimeCredits || _includeOffers);

        /// <summary>
        /// The three commands are created once in the constructor and never replaced.
        /// </summary>
        public RelayCommand GenerateCommand { get; }
        public RelayCommand BackToConfigureCommand { get; }
        public RelayCommand GoToReportCommand { get; }

        /// <summary>
        /// Stores the service, subscribes to its data and error events, and builds the three
        /// commands. The subscriptions made here are removed only by Cleanup.
        /// </summary>
        public ReportsViewModel(AdminService svc)
        {
            _svc = svc;
            _svc.FinancialReportDataReceived += OnReportDataReceived;
            _svc.ErrorMessage += OnError;

            // Runs the request sequence in order: check times, compose the range, check its
            // bounds, snapshot the section flags, record the range, enter the loading state,
            // switch to the result page, then fire the fetch. Any failed check sets Status and
            // returns before anything is changed or sent.
            GenerateCommand = new RelayCommand(_ =>
            {
                // Guards against a second press while a fetch is running, on top of CanGenerate
                // disabling the button.
                if (_isLoading) return;

                // Both times are checked before ComposeDateTime runs, so its midnight fallback is
                // never reached from here.
                if (!IsValidTime(_timeFrom)) { Status = "Invalid From time — use HH:mm (e.g. 00:00 – 23:59)."; return; }
                if (!IsValidTime(_timeTo))   { Status = "Invalid To time — use HH:mm (e.g. 00:00 – 23:59)."; return; }

                // Joins each picked date with its time. For example, a From date with "09:30"
                // becomes 09:30 on that day, and To "23:59" becomes 23:59:00.
                var from = ComposeDateTime(_dateFrom, _timeFrom);
                var to   = ComposeDateTime(_dateTo,   _timeTo);

                // Only the start date is compared with today. An end in the future is accepted:
                // from today 00:00 to tomorrow 23:59 passes.
                if (from.Date > DateTime.Today) { Status = "Start date cannot be in the future."; return; }
                // Equal start and end are rejected as well. For example, 09:00 to 09:00 on the
                // same day fails, and so does a From date after the To date.
                if (from >= to) { Status = "Start must be before end."; return; }

                // Rebuilds the flag set from None each time, so sections unticked since the last
                // run are dropped rather than kept.
                _selectedSections = ReportSections.None;
                if (_includeSummaryCards)           _selectedSections |= ReportSections.SummaryCards;
                if (_includeSessionTypeBreakdown)   _selectedSections |= ReportSections.SessionTypeBreakdown;
                if (_includePaymentMethodBreakdown) _selectedSections |= ReportSections.PaymentMethodBreakdown;
                if (_includeSessionDetails)         _selectedSections |= ReportSections.SessionDetails;
                if (_includeProductsSold)           _selectedSections |= ReportSections.ProductsSold;
                if (_includeBalanceTransactions)    _selectedSections |= ReportSections.BalanceTransactions;
                if (_includeTimeCredits)            _selectedSections |= ReportSections.TimeCredits;
                if (_includeOffers)                 _selectedSections |= ReportSections.Offers;

                // OnReportDataReceived buckets and labels the report with these stored values, not
                // with anything taken from the payload. They must therefore be written before the
                // fetch starts.
                _lastFrom = from; _lastTo = to;
                IsLoading = true;
                Status = "Fetching data…";
                // Drops the previous page at once and tells the view, so the result page does not
                // show an old report while the new one loads.
                _generatedHtml = null; OnPropertyChanged(nameof(HasReport));

                // Moves to the result page immediately, where the loading status is shown until
                // the data or error event arrives.
                CurrentStep = ReportsStep.Result;
                // The returned task is discarded. Completion is seen only through the two event
                // handlers, and they are the only code that sets IsLoading back to false.
                _ = _svc.GetFinancialReportAsync(from, to, _usePaidVoidDate);
            });

            // Goes back to the form without clearing GeneratedHtml, so GoToReportCommand can show
            // the same page again.
            BackToConfigureCommand = new RelayCommand(_ =>
            {
                CurrentStep = ReportsStep.Configure;
            });

            // Returns to the result page without refetching, showing whatever GeneratedHtml
            // currently holds, which may be null.
            GoToReportCommand = new RelayCommand(_ =>
            {
                CurrentStep = ReportsStep.Result;
            });

        }
        /// <summary>
        /// Range of the most recent valid Generate, written just before the fetch and read by
        /// OnReportDataReceived. Both are default DateTime values until the first Generate.
        /// </summary>
        private DateTime _lastFrom;
        private DateTime _lastTo;

        /// <summary>
        /// Detaches both handlers so the service no longer calls into this view model. The
        /// service's events would otherwise keep a reference to it.
        /// </summary>
        public void Cleanup()
        {
            _svc.FinancialReportDataReceived -= OnReportDataReceived;
            _svc.ErrorMessage -= OnError;
        }

        /// <summary>
        /// Handles the fetched data. It filters the offers, builds the page with the saved range
        /// and sections, ends the loading state and writes a one-line summary. The handler does not
        /// check whether a fetch is pending, so any data event from the service replaces the
        /// current report.
        /// </summary>
        private void OnReportDataReceived(FinancialReportPayload payload)
        {
            var sessions           = payload.Sessions;
            var balanceTransactions = payload.BalanceTransactions;
            var standaloneProducts = payload.StandaloneProducts;
            var timeCredits        = payload.TimeCredits;
            var offers             = payload.Offers;
            // Filters a copy with ToList, so the payload's own list is left unchanged.
            if (_excludeCashbackOffers)
                offers = offers.Where(o => !o.SourceCashbackMemberOfferId.HasValue).ToList();
            // The currency code and calendar system are read from the service when the data
            // arrives and passed into BuildHtml, which has no access to the service itself.
            var currencyCode = _svc.CurrentCurrencyCode;
            // The saved section flags decide which parts appear. The buckets are still computed
            // for all record kinds inside BuildHtml.
            _generatedHtml = BuildHtml(sessions, standaloneProducts, balanceTransactions, timeCredits, offers,
                                       _lastFrom, _lastTo, currencyCode, _svc.CurrentCalendarSystem, _selectedSections);
            // Setting IsLoading to false also re-raises CanGenerate, so Generate becomes available
            // again before the status text is written.
            IsLoading = false;

            // These counts cover every session in the payload, with no range filter. They can
            // therefore differ from the Sessions chips, which keep paid and voided sessions only
            // when their paid date or voided date is in range.
            int total   = sessions.Count;
            int paid    = sessions.Count(s => s.IsPaid && !s.IsVoid);
            int voided  = sessions.Count(s => s.IsVoid);
            // Adds three sources. Example: a paid session of 100 with 30 taken from balance gives
            // 70. A non-void top-up of 50 adds 50. A paid standalone product of 20 with 5 balance
            // and 0 bonus adds 15. Total: 135.
            decimal revenue = sessions.Where(s => s.IsPaid && !s.IsVoid).Sum(s => s.TotalCost - s.BalanceDeducted)
                             + balanceTransactions.Where(t => !t.IsVoid && t.Action == "balance_topup").Sum(t => t.Cost)
                             + StandaloneProductCashRevenue(standaloneProducts);

            // The revenue figure is formatted with the same currency code that BuildHtml received.
            Status = $"Report ready — {total} sessions | Revenue: {MoneyFormatter.Format(revenue, currencyCode)} | Paid: {paid} | Voided: {voided}";
            // Both notifications are needed because the field was written directly by the
            // assignment above, bypassing Set.
            OnPropertyChanged(nameof(HasReport));
            OnPropertyChanged(nameof(GeneratedHtml));
        }

        /// <summary>
        /// Acts only while a fetch is in progress. An error event that arrives when nothing is
        /// loading leaves Status and the current report unchanged.
        /// </summary>
        private void OnError(string err)
        {
            if (_isLoading) { IsLoading = false; Status = "Error: " + err; }
        }

        /// <summary>
        /// A static function that returns a whole HTML page built from the given lists. Buckets and
        /// profits are worked out first, then sections are appended in a fixed order. Each section
        /// appears only when its flag is in sections, and most tables appear only when their list
        /// is non-empty. User-supplied text goes through Esc. Amounts go through Money, and dates
        /// go through FormatStamp in the given calendar system.
        /// </summary>
        private static string BuildHtml(
            List<Session>           sessions,
            List<SessionProduct>    standaloneProducts,
            List<ActivityLog>       balanceTransactions,
            List<MemberTimeCredit>  timeCredits,
            List<MemberOffer>       offers,
            DateTime                from,
            DateTime                to,
            string                  currencyCode,
            string                  calendarSystem,
            ReportSections          sections)
        {
            // Local helpers capture currencyCode, calendarSystem, from and to, so the tables below
            // format and filter with the same settings.
            string Money(decimal amount) => MoneyFormatter.Format(amount, currencyCode);
            string FormatStamp(DateTime dt) => Rennetor.Shared.Models.CalendarHelper.FormatDate(dt, calendarSystem, "HH:mm");
            // A voided session without VoidedAt falls back to EndTime. With neither value, the
            // pattern match fails and the session counts as not voided in range.
            bool IsSessionVoidedInRange(Session s) => s.IsVoid && (s.VoidedAt ?? s.EndTime) is DateTime vd && InRange(vd, from, to);
            // Takes the session/product tuple so it can be passed straight to Where over
            // allProducts. Only the product's own VoidedAt is checked, with both range ends
            // inclusive.
            bool IsEntryVoidedInRange((Session? sess, SessionProduct p) x) => x.p.IsVoid && x.p.VoidedAt.HasValue && x.p.VoidedAt >= from && x.p.VoidedAt <= to;
            bool IsProductPaidInRange(SessionProduct p) => p.IsPaid && !p.IsVoid && p.PaidAt.HasValue && p.PaidAt >= from && p.PaidAt <= to;
            bool IsProductVoidedInRange(SessionProduct p) => p.IsVoid && p.VoidedAt.HasValue && p.VoidedAt >= from && p.VoidedAt <= to;

            // Pairs every product with its owning session: session products first, ordered by
            // session start from newest to oldest, then standalone products with a null session in
            // payload order. Every product table and product bucket reads this list.
            var allProducts = sessions
                .SelectMany(s => s.Products.Select(p => (sess: s, p)))
                .OrderByDescending(x => x.sess.StartTime)
                .Concat(standaloneProducts.Select(p => (sess: (Session?)null, p)))
                .ToList();

            // Payment method breakdown accumulates sessions + products + balance transactions per payment method
            var pmStats = new Dictionary<string, (decimal sessionTime, decimal products, decimal topUps, decimal withdrawals, decimal balanceDeducted)>();
            // TryGetValue leaves ex as an all-zero tuple when the key is new, so the first call
            // stores the given values as they are. Example: two calls for "Cash" with products 10
            // and then 5 leave products at 15 and the other fields unchanged.
            void AddPaymentStat(string name, decimal sessionTime = 0, decimal products = 0, decimal topUps = 0, decimal withdrawals = 0, decimal balanceDeducted = 0)
            {
                pmStats.TryGetValue(name, out var ex);
                pmStats[name] = (ex.sessionTime + sessionTime, ex.products + products,
                                 ex.topUps + topUps, ex.withdrawals + withdrawals,
                                 ex.balanceDeducted + balanceDeducted);
            }

            // ── Summary buckets ──
            var (sessTot, sessPaid, sessUnpaid, sessVoid) = BucketSessions(sessions, from, to);
            // Time-credit buckets leave Tax at zero, which is why the Time Credits chips show only
            // Count, Net and Gross.
            var (timeTot, timePaid, timeUnpaid, timeVoid) = BucketTimeCredits(timeCredits, from, to);

            // Product buckets use the same date rules as the product breakdown table below
            // (paid: PaidAt, voided: VoidedAt).
            var (prodBkt, prodPaidBkt, prodUnpaidBkt, prodVoidBkt, pPaid, pUnpaid, pVoid) = BucketProducts(allProducts, from, to);

            // Offer voided dates are strings and are parsed inside BucketOffers. An offer whose
            // VoidedAt does not parse is left out of the voided bucket.
            var (offTot, offPaid, offUnpaid, offVoid) = BucketOffers(offers, from, to);

            // The second value is the non-void bucket and the third the voided one. No date filter
            // applies, so every transaction in the payload is counted.
            var (balanceBkt, balanceNonVoidBkt, balanceVoidBkt) = BucketBalance(balanceTransactions);

            // Profits use the same paid, unpaid and voided lists as the product buckets. The total
            // is their sum rather than a separate pass.
            decimal pPaidProfit   = ProductProfit(pPaid);
            decimal pUnpaidProfit = ProductProfit(pUnpaid);
            decimal pVoidProfit   = ProductProfit(pVoid);
            decimal pTotalProfit  = pPaidProfit + pUnpaidProfit + pVoidProfit;

            // Profit is labelled tax-exclusive when any product or session in the period carries tax.
            bool useTaxExclProfit = allProducts.Any(x => x.p.TaxAmount > 0)
                                  || sessions.Any(s => s.TaxAmount > 0);
            // The label is shared by every Products chip, so all four chips switch label together.
            string profitLabel = useTaxExclProfit ? "Profit (Tax Excl.)" : "Profit";

            // Combine session, time credit and offer buckets with the optional product and balance buckets.
            Bucket Combine(Bucket sess, Bucket time, Bucket offer, Bucket? prod, Bucket? balance) => new()
            {
                Count = sess.Count + time.Count + offer.Count + (prod?.Count ?? 0) + (balance?.Count ?? 0),
                A     = sess.A     + time.A     + offer.A     + (prod?.A     ?? 0) + (balance?.A     ?? 0)
            };
            // The product and balance buckets join the Overview totals only when their sections
            // are selected. Sessions, time credits and offers always count.
            bool hasProds   = sections.HasFlag(ReportSections.ProductsSold);
            bool hasBalance = sections.HasFlag(ReportSections.BalanceTransactions);

            // Example: sessions 3 worth 90, time credits 1 worth 20 and offers 0, with products (2
            // worth 10) selected and balance not selected, give Count 6 and Amount 120.
            var overallTot    = Combine(sessTot,    timeTot,    offTot,    hasProds ? prodBkt       : null, hasBalance ? balanceBkt        : null);
            var overallPaid   = Combine(sessPaid,   timePaid,   offPaid,   hasProds ? prodPaidBkt   : null, hasBalance ? balanceNonVoidBkt : null);
            // Balance has no unpaid bucket, so null is passed here and its share of this sum is
            // zero.
            var overallUnpaid = Combine(sessUnpaid, timeUnpaid, offUnpaid, hasProds ? prodUnpaidBkt : null, null);
            var overallVoid   = Combine(sessVoid,   timeVoid,   offVoid,   hasProds ? prodVoidBkt   : null, hasBalance ? balanceVoidBkt    : null);

            // ── Build HTML ──
            var b = new StringBuilder();

    // The stylesheet is inlined, so the page needs no external files to render.
    b.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
    b.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
    b.AppendLine("<title>Financial Report</title>");
    b.AppendLine("<style>");
    b.Append(ReportCss);
    b.AppendLine("</style></head><body><div class=\"wrap\">");

            // The brand block uses the .brand, .mark, .name and .sub classes from ReportCss.
            b.AppendLine("<div class=\"header\"><div class=\"brand\"><span class=\"mark\">C</span><span class=\"name\">Rennetor</span><span class=\"sub\">Admin</span></div>");
            b.AppendLine("<h1>Financial Report</h1>");
            // Shows the requested range and the time of generation, all formatted in the chosen
            // calendar system with hours and minutes.
            b.AppendLine($"<p class=\"meta\"><b>{Rennetor.Shared.Models.CalendarHelper.FormatDate(from, calendarSystem, "HH:mm")}</b> &ndash; <b>{Rennetor.Shared.Models.CalendarHelper.FormatDate(to, calendarSystem, "HH:mm")}</b>" +
                         $" &nbsp;&bull;&nbsp; Generated <b>{Rennetor.Shared.Models.CalendarHelper.FormatDate(DateTime.Now, calendarSystem, "HH:mm")}</b></p></div>");

            // ── Overview / Sessions / Time credits / Products / Offers — color-coded chip cards ──
            if (sections.HasFlag(ReportSections.SummaryCards))
            {
                // Each Chip call passes (value, label) pairs. The empty variant for Unpaid gives
                // the neutral stripe colour.
                ChipGroup(b, "Overview");
                Chip(b, "Total",  "accent", (overallTot.Count.ToString(),    "Count"), (Money(overallTot.A),    "Amount"));
                Chip(b, "Paid",   "good",   (overallPaid.Count.ToString(),   "Count"), (Money(overallPaid.A),   "Amount"));
                Chip(b, "Unpaid", "",       (overallUnpaid.Count.ToString(), "Count"), (Money(overallUnpaid.A), "Amount"));
                Chip(b, "Voided", "bad",    (overallVoid.Count.ToString(),   "Count"), (Money(overallVoid.A),   "Amount"));
                ChipGroupEnd(b);

                ChipGroup(b, "Sessions");
                // For sessions, Net is TotalCost minus BalanceDeducted and Gross is TotalCost.
                // Example: TotalCost 50 with 20 from balance gives Net 30 and Gross 50.
                Chip(b, "Total",  "accent", (sessTot.Count.ToString(),    "Count"), (Money(sessTot.A), "Net"),    (Money(sessTot.B), "Gross"),    (Money(sessTot.Tax), "Tax"));
                Chip(b, "Paid",   "good",   (sessPaid.Count.ToString(),   "Count"), (Money(sessPaid.A), "Net"),   (Money(sessPaid.B), "Gross"),   (Money(sessPaid.Tax), "Tax"));
                Chip(b, "Unpaid", "",       (sessUnpaid.Count.ToString(), "Count"), (Money(sessUnpaid.A), "Net"), (Money(sessUnpaid.B), "Gross"), (Money(sessUnpaid.Tax), "Tax"));
                Chip(b, "Voided", "bad",    (sessVoid.Count.ToString(),   "Count"), (Money(sessVoid.A), "Net"),   (Money(sessVoid.B), "Gross"),   (Money(sessVoid.Tax), "Tax"));
                ChipGroupEnd(b);

                ChipGroup(b, "Time Credits");
                // Time credits use Amount minus BalanceDeducted as Net and Amount as Gross.
                Chip(b, "Total",  "accent", (timeTot.Count.ToString(),    "Count"), (Money(timeTot.A), "Net"),    (Money(timeTot.B), "Gross"));
                Chip(b, "Paid",   "good",   (timePaid.Count.ToString(),   "Count"), (Money(timePaid.A), "Net"),   (Money(timePaid.B), "Gross"));
                Chip(b, "Unpaid", "",       (timeUnpaid.Count.ToString(), "Count"), (Money(timeUnpaid.A), "Net"), (Money(timeUnpaid.B), "Gross"));
                Chip(b, "Voided", "bad",    (timeVoid.Count.ToString(),   "Count"), (Money(timeVoid.A), "Net"),   (Money(timeVoid.B), "Gross"));
                ChipGroupEnd(b);

                // The Products chips appear only with the ProductsSold section, matching their
                // inclusion in the Overview totals.
                if (sections.HasFlag(ReportSections.ProductsSold))
                {
                    ChipGroup(b, "Products");
                    // Raw is the sum of NetPrice. Each chip's profit comes from ProductProfit over
                    // the same list that built its bucket.
                    Chip(b, "Total",  "accent", (prodBkt.Count.ToString(),     "Count"), (Money(prodBkt.A),     "Raw"), (Money(prodBkt.Tax),     "Tax"), (Money(pTotalProfit), profitLabel));
                    Chip(b, "Paid",   "good",   (prodPaidBkt.Count.ToString(),   "Count"), (Money(prodPaidBkt.A),   "Raw"), (Money(prodPaidBkt.Tax),   "Tax"), (Money(pPaidProfit),   profitLabel));
                    Chip(b, "Unpaid", "",       (prodUnpaidBkt.Count.ToString(), "Count"), (Money(prodUnpaidBkt.A), "Raw"), (Money(prodUnpaidBkt.Tax), "Tax"), (Money(pUnpaidProfit), profitLabel));
                    Chip(b, "Voided", "bad",    (prodVoidBkt.Count.ToString(),  "Count"), (Money(prodVoidBkt.A),  "Raw"), (Money(prodVoidBkt.Tax),  "Tax"), (Money(pVoidProfit),  profitLabel));
                    ChipGroupEnd(b);
                }

                // Offer Net is AssignedPrice minus BalanceDeducted, and Gross is AssignedPrice.
                ChipGroup(b, "Offers");
                Chip(b, "Total",  "accent", (offTot.Count.ToString(),    "Count"), (Money(offTot.A),    "Net"), (Money(offTot.B),    "Gross"));
                Chip(b, "Paid",   "good",   (offPaid.Count.ToString(),   "Count"), (Money(offPaid.A),   "Net"), (Money(offPaid.B),   "Gross"));
                Chip(b, "Unpaid", "",       (offUnpaid.Count.ToString(), "Count"), (Money(offUnpaid.A), "Net"), (Money(offUnpaid.B), "Gross"));
                Chip(b, "Voided", "bad",    (offVoid.Count.ToString(),   "Count"), (Money(offVoid.A),   "Net"), (Money(offVoid.B),   "Gross"));
                ChipGroupEnd(b);

                // Balance buckets are shown only with the BalanceTransactions section, the same
                // condition that adds them to the Overview totals.
                if (sections.HasFlag(ReportSections.BalanceTransactions))
                {
                    ChipGroup(b, "Balance");
                    // The chip labelled Paid shows the non-void bucket, which includes
                    // transactions whose IsPaid is false.
                    Chip(b, "Total",  "accent", (balanceBkt.Count.ToString(),        "Count"), (Money(balanceBkt.A),        "Amount"));
                    Chip(b, "Paid",   "good",   (balanceNonVoidBkt.Count.ToString(), "Count"), (Money(balanceNonVoidBkt.A), "Amount"));
                    Chip(b, "Voided", "bad",    (balanceVoidBkt.Count.ToString(),    "Count"), (Money(balanceVoidBkt.A),    "Amount"));
                    ChipGroupEnd(b);
                }
            }

            // ── Breakdown by Session Type ──
            if (sections.HasFlag(ReportSections.SessionTypeBreakdown))
            {
            // One row per session type. Each row uses BucketSessions on that type's sessions, so
            // its figures follow the same range rules as the Sessions chips.
            b.AppendLine("<h2>Breakdown by Session Type</h2>");
            b.AppendLine("<table><thead><tr><th>Type</th><th class=\"right\">Count</th><th class=\"right\">Paid (Net)</th><th class=\"right\">Paid (Gross)</th><th class=\"right\">Unpaid (Net)</th><th class=\"right\">Unpaid (Gross)</th><th class=\"right\">Voided (Net)</th><th class=\"right\">Voided (Gross)</th><th class=\"right\">Tax</th></tr></thead><tbody>");

            // Types are ordered by TotalCost minus BalanceDeducted summed over all of their
            // sessions, whatever their state or dates. This can differ from the figures shown in
            // the row.
            var byType = sessions.GroupBy(s => s.Type.ToString())
                                 .OrderByDescending(g => g.Sum(s => s.TotalCost - s.BalanceDeducted));

            foreach (var g in byType)
            {
                // The row's Tax cell shows the tax summed over its paid, unpaid and voided
                // buckets.
                var (typeTot, typePaid, typeUnpaid, typeVoid) = BucketSessions(g.ToList(), from, to);

                b.AppendLine($"<tr><td><span class=\"type\">{g.Key}</span></td>" +
                    $"<td class=\"right num\">{typeTot.Count}</td>" +
                    $"<td class=\"right num\">{Money(typePaid.A)}</td><td class=\"right num\">{Money(typePaid.B)}</td>" +
                    $"<td class=\"right num\">{Money(typeUnpaid.A)}</td><td class=\"right num\">{Money(typeUnpaid.B)}</td>" +
                    $"<td class=\"right num\">{Money(typeVoid.A)}</td><td class=\"right num\">{Money(typeVoid.B)}</td>" +
                    $"<td class=\"right num\">{Money(typeTot.Tax)}</td></tr>");
            }

            b.AppendLine("</tbody></table>");
            }



            // ── Breakdown by Payment Method (sessions + products + balance transactions) ──

            // Amounts fully covered by balance are shown in their own row
            decimal balanceSessionTotal = 0;
            // These totals collect sessions and products paid entirely from balance. They are
            // shown in a separate Balance row rather than under a payment method.
            decimal balanceProductTotal = 0;

            // Accumulate payment method totals from paid, non-void sessions
            foreach (var s in sessions.Where(s => s.IsPaid && !s.IsVoid))
            {
                // TotalCost minus ProductsCost is the time portion of the session. Example: with
                // TotalCost 120 and ProductsCost 20 it is 100. A BalanceDeducted of 100 or more
                // sends the whole 100 to the Balance row. A BalanceDeducted of 40 adds 100 to
                // sessionTime and 40 to balanceDeducted under the session's method, giving a net
                // of 60.
                var sessionCost = s.TotalCost - s.ProductsCost;
                if (sessionCost <= 0) continue;
                if (s.BalanceDeducted >= sessionCost) { balanceSessionTotal += sessionCost; continue; }
                // A blank method name becomes "Unspecified". A bank account, when present, is
                // appended in parentheses, so "Cash" with account "Main" is keyed "Cash (Main)"
                // and kept apart from plain "Cash".
                var rawName = string.IsNullOrWhiteSpace(s.PaymentMethodName) ? "Unspecified" : s.PaymentMethodName;
                var key = string.IsNullOrWhiteSpace(s.PaymentMethodBankAccount) ? rawName : $"{rawName} ({s.PaymentMethodBankAccount})";
                AddPaymentStat(key, sessionTime: sessionCost, balanceDeducted: s.BalanceDeducted);
            }

            // Accumulate payment method totals from paid, non-void products
            foreach (var (_, p) in allProducts.Where(x => x.p.IsPaid && !x.p.IsVoid))
            {
                // Products with no positive NetPrice are skipped. The same full-balance rule as
                // sessions applies, using NetPrice instead of the time portion.
                if (p.NetPrice <= 0) continue;
                if (p.BalanceDeducted >= p.NetPrice) { balanceProductTotal += p.NetPrice; continue; }
                var rawName2 = string.IsNullOrWhiteSpace(p.PaymentMethodName) ? "Unspecified" : p.PaymentMethodName;
                var key2 = string.IsNullOrWhiteSpace(p.PaymentMethodBankAccount) ? rawName2 : $"{rawName2} ({p.PaymentMethodBankAccount})";
                AddPaymentStat(key2, products: p.NetPrice, balanceDeducted: p.BalanceDeducted);
            }

            // Accumulate top-ups and withdrawals from non-void balance transactions
            foreach (var tx in balanceTransactions.Where(t => !t.IsVoid))
            {
                // The method name comes from Note, then Details, then the PaymentType mapping.
                // Top-ups and withdrawals therefore land under the same keys as sessions only when
                // the names match exactly.
                var txMethod = ResolvePaymentMethodName(tx);
                // Only top-ups and withdrawals are added. Transfers and the balance_used actions
                // never enter pmStats.
                if (tx.Action == "balance_topup")
                    AddPaymentStat(txMethod, topUps: tx.Cost);
                else if (tx.Action == "balance_withdrawn")
                    AddPaymentStat(txMethod, withdrawals: tx.Cost);
            }

            // Unpaid non-void sessions + products (shown as their own row)
            var unpaidSessionTotal = sessions.Where(s => !s.IsPaid && !s.IsVoid).Sum(s => s.TotalCost - s.ProductsCost);
            // Unpaid products, like unpaid sessions above, are counted with no date filter. Both
            // sums use NetPrice for products and the time portion for sessions.
            var unpaidProductTotal = allProducts.Where(x => !x.p.IsPaid && !x.p.IsVoid).Sum(x => x.p.NetPrice);

            // Voided sessions + products in range (distinct from unpaid)
            var voidedSessionTotal = sessions.Where(IsSessionVoidedInRange).ToList().Sum(s => s.TotalCost - s.ProductsCost);
            // Voided products are kept only when their own VoidedAt is in range. Voided sessions
            // use VoidedAt, falling back to EndTime.
            var voidedProductTotal = allProducts.Where(IsEntryVoidedInRange).Sum(x => x.p.NetPrice);

            // Render the Breakdown by Payment Method table only when something would show
            // (paid rows or unpaid/voided rows), so there is never a header with no rows.
            if (sections.HasFlag(ReportSections.PaymentMethodBreakdown)
                && (pmStats.Count > 0 || unpaidSessionTotal + unpaidProductTotal > 0
                                                   || voidedSessionTotal + voidedProductTotal > 0))
            {

            b.AppendLine("<h2>Breakdown by Payment Method</h2>");
            b.AppendLine("<table><thead><tr><th>Payment Method</th><th class=\"right\">Sessions</th><th class=\"right\">Products</th><th class=\"right\">Top-ups</th><th class=\"right\">Withdrawals</th><th class=\"right\">Net Total</th></tr></thead><tbody>");

            // Rows are ordered by the same net value computed on the next line, from largest to
            // smallest.
            foreach (var kv in pmStats.OrderByDescending(kv => kv.Value.sessionTime + kv.Value.products - kv.Value.balanceDeducted + kv.Value.topUps - kv.Value.withdrawals))
            {
                var net = kv.Value.sessionTime + kv.Value.products - kv.Value.balanceDeducted + kv.Value.topUps - kv.Value.withdrawals;
                // The Sessions column always shows an amount, even zero. The Products, Top-ups and
                // Withdrawals columns show a muted dash when their value is not positive.
                b.AppendLine($"<tr><td><span class=\"type\">{Esc(kv.Key)}</span></td>" +
                    $"<td class=\"right num\">{Money(kv.Value.sessionTime)}</td>" +
                    $"<td class=\"right num\">{(kv.Value.products > 0 ? Money(kv.Value.products) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                    $"<td class=\"right num\">{(kv.Value.topUps > 0 ? Money(kv.Value.topUps) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                    $"<td class=\"right num\">{(kv.Value.withdrawals > 0 ? Money(kv.Value.withdrawals) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                    $"<td class=\"right num\">{Money(net)}</td></tr>");
            }
            // Balance row (sessions/products fully paid with balance)
            if (balanceSessionTotal + balanceProductTotal > 0)
                b.AppendLine($"<tr><td><span class=\"type\">Balance</span></td>" +
                             $"<td class=\"right num\">{Money(balanceSessionTotal)}</td>" +
                             $"<td class=\"right num\">{(balanceProductTotal > 0 ? Money(balanceProductTotal) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                             $"<td class=\"right muted\">&mdash;</td><td class=\"right muted\">&mdash;</td>" +
                             $"<td class=\"right num\">{Money(balanceSessionTotal + balanceProductTotal)}</td></tr>");

            // The Unpaid row has no payment method, so its Top-ups and Withdrawals cells are fixed
            // dashes. Its net is the unpaid session time plus the unpaid product NetPrice.
            if (unpaidSessionTotal + unpaidProductTotal > 0)
                b.AppendLine($"<tr><td><span class=\"pill unpaid\">Unpaid</span></td>" +
                             $"<td class=\"right num\">{Money(unpaidSessionTotal)}</td>" +
                             $"<td class=\"right num\">{(unpaidProductTotal > 0 ? Money(unpaidProductTotal) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                             $"<td class=\"right muted\">&mdash;</td><td class=\"right muted\">&mdash;</td>" +
                             $"<td class=\"right num\">{Money(unpaidSessionTotal + unpaidProductTotal)}</td></tr>");

            // Voided row (distinct from unpaid)
            if (voidedSessionTotal + voidedProductTotal > 0)
                b.AppendLine($"<tr><td><span class=\"pill voided\">Voided</span></td>" +
                             $"<td class=\"right num\">{Money(voidedSessionTotal)}</td>" +
                             $"<td class=\"right num\">{(voidedProductTotal > 0 ? Money(voidedProductTotal) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                             $"<td class=\"right muted\">&mdash;</td><td class=\"right muted\">&mdash;</td>" +
                             $"<td class=\"right num\">{Money(voidedSessionTotal + voidedProductTotal)}</td></tr>");

            // Closes the table opened inside the same condition, so header and body always appear
            // together.
            b.AppendLine("</tbody></table>");
            }

            // ── Session list ──
            if (sections.HasFlag(ReportSections.SessionDetails))
            {
            // Lists every session in the payload, including ones outside the range buckets, with
            // status, payment and balance use.
            b.AppendLine("<h2>Session Details</h2>");
            b.AppendLine("<table><thead><tr><th>ActionDate</th><th>Added</th><th>Member</th><th>Device</th><th>Duration</th><th>Type</th><th class=\"right\">Cost</th><th>Status</th><th>Payment</th><th class=\"right\">Balance Used</th></tr></thead><tbody>");

            foreach (var s in sessions.OrderByDescending(s => s.IsPaid && s.DatePaid.HasValue ? s.DatePaid.Value : (s.IsVoid ? (s.VoidedAt ?? s.EndTime ?? s.StartTime) : s.StartTime)))
            {
                string statusTag = s.IsVoid ? "<span class=\"pill voided\">Voided</span>" : s.IsPaid ? "<span class=\"pill paid\">Paid</span>" : "<span class=\"pill unpaid\">Unpaid</span>";
                // A session without EndTime is measured up to now. A negative span, when the end
                // comes before the start, is shown as zero.
                var endTime = s.EndTime ?? DateTime.Now;
                var duration = endTime - s.StartTime;
                if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;
                // Hours are not wrapped at 24. Example: 90061 seconds shows as 25:01:01.
                var durationText = $"{(int)duration.TotalHours}:{duration.Minutes:D2}:{duration.Seconds:D2}";
                var netCost = s.TotalCost - s.ProductsCost;
                // The time portion excludes products. Voided sessions show "-" instead of a cost.
                var costCell = s.IsVoid ? "<td class=\"right muted\">-</td>" : "<td class=\"right num\">" + Money(netCost) + "</td>";
                var paymentParts = new List<string>();
                // Credit kinds used by the session take priority over the method name. Example:
                // time credit and balance both used gives "Time Credit + Balance".
                if (s.TimeBalanceDeducted > 0) paymentParts.Add("Time Credit");
                if (s.BonusDeducted > 0) paymentParts.Add("Bonus Credit");
                if (s.BalanceOnlyDeducted > 0) paymentParts.Add("Balance");
                var paymentDisplay = paymentParts.Count > 0 ? string.Join(" + ", paymentParts) : string.IsNullOrWhiteSpace(s.PaymentMethodName) ? "" : s.PaymentMethodName;
                // The bank account is appended whenever the session has both a method name and an
                // account, whichever source paymentDisplay came from.
                var paymentCombined = !string.IsNullOrWhiteSpace(s.PaymentMethodName)
                    && !string.IsNullOrWhiteSpace(s.PaymentMethodBankAccount)
                    ? paymentDisplay + " (" + s.PaymentMethodBankAccount + ")"
                    : paymentDisplay;
                // Unpaid sessions and blank payment text show a muted dash.
                var paymentCell = s.IsPaid && !string.IsNullOrWhiteSpace(paymentCombined)
                    ? "<span class=\"type\">" + Esc(paymentCombined) + "</span>"
                    : "<span class=\"muted\">&mdash;</span>";

                var actionDate = s.IsPaid && s.DatePaid.HasValue ? s.DatePaid.Value : (s.IsVoid ? (s.VoidedAt ?? s.EndTime ?? s.StartTime) : s.StartTime);
                var balUsedCell = s.BalanceDeducted > 0 ? Money(s.BalanceDeducted) : "<span class=\"muted\">&mdash;</span>";

                // ComputerNumber is padded to two digits, so 7 shows as PC-07. The member name is
                // escaped, while the type is an enum value written directly.
                b.AppendLine($"<tr><td class=\"num\">{FormatStamp(actionDate)}</td>" +
                             $"<td class=\"num\">{FormatStamp(s.StartTime)}</td>" +
                             $"<td class=\"member\">{Esc(s.DisplayMemberName)}</td>" +
                             $"<td class=\"pc\">PC-{s.ComputerNumber:D2}</td><td>{durationText}</td>" +
                             $"<td><span class=\"type\">{s.Type}</span></td>{costCell}" +
                             $"<td>{statusTag}</td><td>{paymentCell}</td>" +
                             $"<td class=\"right num\">{balUsedCell}</td></tr>");
            }

            b.AppendLine("</tbody></table>");
            }

            // ── Breakdown by Products ──
            if (sections.HasFlag(ReportSections.ProductsSold) && allProducts.Count > 0)
            {
                // Grouped breakdown — profit is consistent with Cards/Summary
                b.AppendLine("<h2>Breakdown by Products</h2>");
                // One row per product name. The counts and totals use the same range rules as
                // BucketProducts, so they agree with the Products chips.
                b.AppendLine("<table><thead><tr><th>Product</th><th class=\"right\">Price</th><th class=\"right\">Voided Count</th><th class=\"right\">Paid Count</th><th class=\"right\">Unpaid Count</th><th class=\"right\">Total Count</th><th class=\"right\">Raw Total</th><th class=\"right\">Tax Total</th><th class=\"right\">Profit Total</th></tr></thead><tbody>");

                // Groups are ordered by the NetPrice summed over all items with that name,
                // including items outside the range.
                var productGroups = allProducts
                    .Select(x => x.p)
                    .GroupBy(p => p.ProductName)
                    .OrderByDescending(g => g.Sum(p => p.NetPrice))
                    .ToList();

                foreach (var g in productGroups)
                {
                    var gList = g.ToList();
                    // Paid and voided items must have their paid date or voided date in range.
                    // Unpaid items need no date.
                    var gPaid    = gList.Where(IsProductPaidInRange).ToList();
                    var gUnpaid  = gList.Where(p => !p.IsPaid && !p.IsVoid).ToList();
                    var gVoid    = gList.Where(IsProductVoidedInRange).ToList();
                    // Only items in the three buckets are counted. An item paid outside the range
                    // is left out of n and the totals, but it still affects the ordering and the
                    // shown price.
                    int n        = gPaid.Count + gUnpaid.Count + gVoid.Count;
                    // The shown price is the UnitPrice of the most recently added item in the
                    // group. First cannot fail, since every group has at least one item.
                    decimal price = gList.OrderByDescending(p => p.AddedAt).First().UnitPrice;

                    decimal gTotal     = gPaid.Sum(p => p.NetPrice) + gUnpaid.Sum(p => p.NetPrice) + gVoid.Sum(p => p.NetPrice);
                    decimal gTax       = gPaid.Sum(p => p.TaxAmount) + gUnpaid.Sum(p => p.TaxAmount) + gVoid.Sum(p => p.TaxAmount);
                    // Summing the three per-bucket profits gives the same formula as the Products
                    // chips.
                    decimal gProfit    = ProductProfit(gPaid) + ProductProfit(gUnpaid) + ProductProfit(gVoid);

                    b.AppendLine($"<tr><td>{Esc(g.Key)}</td><td class=\"right num\">{Money(price)}</td>" +
                        $"<td class=\"right num\">{gVoid.Count}</td><td class=\"right num\">{gPaid.Count}</td>" +
                        $"<td class=\"right num\">{gUnpaid.Count}</td><td class=\"right num\">{n}</td>" +
                        $"<td class=\"right num\">{Money(gTotal)}</td><td class=\"right num\">{Money(gTax)}</td>" +
                        $"<td class=\"right num\">{Money(gProfit)}</td></tr>");
                }

                b.AppendLine("</tbody></table>");
            }

            // ── Products Sold ──
            if (sections.HasFlag(ReportSections.ProductsSold) && allProducts.Count > 0)
            {
                b.AppendLine("<h2>Products Sold</h2>");
                // One row per product item, including items outside the range, with its status,
                // payment and balance use.
                b.AppendLine("<table><thead><tr><th>ActionDate</th><th>Added</th><th>Member</th><th>Product</th><th class=\"right\">Qty</th><th class=\"right\">Unit Price</th><th class=\"right\">Cost</th><th class=\"right\">Total</th><th class=\"right\">Profit</th><th>Status</th><th>Payment</th><th class=\"right\">Balance Used</th></tr></thead><tbody>");

                foreach (var (sess, pr) in allProducts.OrderByDescending(x => x.p.IsPaid && x.p.PaidAt.HasValue ? x.p.PaidAt.Value : (x.p.IsVoid && x.p.VoidedAt.HasValue ? x.p.VoidedAt.Value : x.p.AddedAt)).ToList())
                {
                    // Row profit is NetPrice minus CostPrice times Quantity. Example: NetPrice 30,
                    // CostPrice 8 and Quantity 2 give 14.
                    decimal profit = pr.NetPrice - pr.CostPrice * pr.Quantity;
                    string statusTag = pr.IsVoid ? "<span class=\"pill voided\">Voided</span>" : pr.IsPaid ? "<span class=\"pill paid\">Paid</span>" : "<span class=\"pill unpaid\">Unpaid</span>";
                    var paymentParts = new List<string>();
                    if (sess != null && sess.TimeBalanceDeducted > 0) paymentParts.Add("Time Credit");
                    if (sess != null && sess.BonusDeducted > 0) paymentParts.Add("Bonus Credit");
                    if (sess != null && sess.BalanceOnlyDeducted > 0) paymentParts.Add("Balance");
                    // Here the product's own method name wins. The owning session's credit kinds
                    // are used only when the product has no method. This is the reverse of the
                    // priority in the session table.
                    var paymentDisplay = !string.IsNullOrWhiteSpace(pr.PaymentMethodName) ? pr.PaymentMethodName : paymentParts.Count > 0 ? string.Join(" + ", paymentParts) : "";
                    // The bank account follows the source of the name. It is the product's account
                    // when the product has a method, otherwise the session's account when the
                    // product is paid and the session has a method name.
                    var pmBankAccount = !string.IsNullOrWhiteSpace(pr.PaymentMethodName) ? pr.PaymentMethodBankAccount : (pr.IsPaid && sess != null && !string.IsNullOrWhiteSpace(sess.PaymentMethodName) ? sess.PaymentMethodBankAccount : "");
                    var paymentCombined = !string.IsNullOrWhiteSpace(paymentDisplay) && !string.IsNullOrWhiteSpace(pmBankAccount)
                        ? paymentDisplay + " (" + pmBankAccount + ")"
                        : paymentDisplay;
                    var paymentCell = pr.IsPaid && !string.IsNullOrWhiteSpace(paymentCombined)
                        ? "<span class=\"type\">" + Esc(paymentCombined) + "</span>"
                        : "<span class=\"muted\">&mdash;</span>";

                    var actionDate = pr.IsPaid && pr.PaidAt.HasValue ? pr.PaidAt.Value : (pr.IsVoid && pr.VoidedAt.HasValue ? pr.VoidedAt.Value : pr.AddedAt);
                    // Session products show the session's member name, and standalone products
                    // show their own MemberUsername.
                    var memberUser = sess != null ? Esc(sess.DisplayMemberName) : Esc(pr.MemberUsername);
                    var balUsedCell = pr.BalanceDeducted > 0 ? Money(pr.BalanceDeducted) : "<span class=\"muted\">&mdash;</span>";

                    // When DiscountApplied is positive, the Total cell shows TotalPrice struck
                    // through, followed by NetPrice. Otherwise it shows only TotalPrice.
                    b.AppendLine($"<tr><td class=\"num\">{FormatStamp(actionDate)}</td>" +
                                 $"<td class=\"num\">{FormatStamp(pr.AddedAt)}</td>" +
                                 $"<td class=\"member\">{memberUser}</td>" +
                                 $"<td>{Esc(pr.ProductName)}</td>" +
                                 $"<td class=\"right num\">{pr.Quantity}</td><td class=\"right num\">{Money(pr.UnitPrice)}</td>" +
                                 $"<td class=\"right num\">{Money(pr.CostPrice)}</td>" +
                                 $"<td class=\"right num\">{(pr.DiscountApplied > 0 ? "<span style=\"text-decoration:line-through;opacity:.5\">" + Money(pr.TotalPrice) + "</span> " + Money(pr.NetPrice) : Money(pr.TotalPrice))}</td>" +
                                 $"<td class=\"right num\">{Money(profit)}</td>" +
                                 $"<td>{statusTag}</td><td>{paymentCell}</td>" +
                                 $"<td class=\"right num\">{balUsedCell}</td></tr>");
                }

                b.AppendLine("</tbody></table>");
            }



            // By type
            if (sections.HasFlag(ReportSections.BalanceTransactions) && balanceTransactions.Count > 0)
            {
                // One row per action for paid, non-void transactions, then an Unpaid row and a
                // Voided row. Between them they cover every transaction once.
                b.AppendLine("<h2>Breakdown by Transaction Type</h2>");
                b.AppendLine("<table><thead><tr><th>Type</th><th class=\"right\">Count</th><th class=\"right\">Amount</th></tr></thead><tbody>");
                // Groups are ordered by summed Cost. TransactionTypeLabel turns any unknown action
                // into "Top-up", so two different unknown actions produce two rows with the same
                // label.
                foreach (var g in balanceTransactions.Where(t => !t.IsVoid && t.IsPaid)
                                              .GroupBy(t => t.Action)
                                              .OrderByDescending(g => g.Sum(t => t.Cost)))
                {
                    b.AppendLine($"<tr><td><span class=\"type\">{TransactionTypeLabel(g.Key)}</span></td>" +
                                 $"<td class=\"right num\">{g.Count()}</td>" +
                                 $"<td class=\"right num\">{Money(g.Sum(t => t.Cost))}</td></tr>");
                }
                // Non-void unpaid transactions (Unpaid row before Voided, matching Sessions/Products pattern)
                var unpaidTx = balanceTransactions.Where(t => !t.IsVoid && !t.IsPaid).ToList();
                // The Unpaid row covers non-void transactions whose IsPaid is false. It appears
                // only when there is at least one.
                if (unpaidTx.Count > 0)
                    b.AppendLine($"<tr><td><span class=\"pill unpaid\">Unpaid</span></td>" +
                                 $"<td class=\"right num\">{unpaidTx.Count}</td>" +
                                 $"<td class=\"right num\">{Money(unpaidTx.Sum(t => t.Cost))}</td></tr>");
                // Voided transactions (separate from unpaid row)
                var voidedTx = balanceTransactions.Where(t => t.IsVoid).ToList();
                // The Voided row includes voided transactions whatever their IsPaid value.
                if (voidedTx.Count > 0)
                    b.AppendLine($"<tr><td><span class=\"pill voided\">Voided</span></td>" +
                                 $"<td class=\"right num\">{voidedTx.Count}</td>" +
                                 $"<td class=\"right num\">{Money(voidedTx.Sum(t => t.Cost))}</td></tr>");
                b.AppendLine("</tbody></table>");
            }

            // Balance Transactions section
            if (sections.HasFlag(ReportSections.BalanceTransactions) && balanceTransactions.Count > 0)
            {
                // Lists every transaction, newest first, with a signed amount and the member's
                // balance after it.
                b.AppendLine("<h2>Balance Transactions</h2>");
                b.AppendLine("<table><thead><tr><th>Date</th><th>Member</th><th>Type</th><th>Payment</th><th class=\"right\">Amount</th><th class=\"right\">Balance After</th></tr></thead><tbody>");
                foreach (var t in balanceTransactions.OrderByDescending(t => t.DateTime))
                {
                    // Withdrawals and transfers count as deductions. Amounts are shown with "-"
                    // for these and for the balance_used actions, and "+" for everything else.
                    bool isDeduction = t.Action == "balance_withdrawn" || t.Action == "balance_transfer";
                    bool isBalanceUsed = t.Action == "balance_used_session" || t.Action == "balance_used_product" || t.Action == "balance_used_credit";
                    // isDeduction/isBalanceUsed flip the sign: withdraw, transfer and balance_used_* show "-" amounts.

                    var pmName = ResolvePaymentMethodName(t);
                    var amt  = Money(t.Cost);
                    // A missing UserBalance shows as a plain dash instead of an amount.
                    var bal  = t.UserBalance.HasValue ? Money(t.UserBalance.Value) : "—";
                    // The voided check comes first, so a voided withdrawal is labelled Voided. Any
                    // action not listed falls through to Top-up, matching TransactionTypeLabel.
                    var typeText = t.IsVoid ? "<span class=\"pill voided\">Voided</span>"
                        : t.Action == "balance_withdrawn"    ? "<span class=\"pill unpaid\">Withdraw</span>"
                        : t.Action == "balance_used_session" ? "<span class=\"pill unpaid\">Session</span>"
                        : t.Action == "balance_used_product" ? "<span class=\"pill unpaid\">Product</span>"
                        : t.Action == "balance_used_credit"  ? "<span class=\"pill unpaid\">Time Credit</span>"
                        : t.Action == "balance_transfer"     ? "<span class=\"pill unpaid\">Transfer</span>"
                        : "<span class=\"pill paid\">Top-up</span>";
                    var cell = isDeduction || isBalanceUsed ? "-" + amt : "+" + amt;

                    b.AppendLine($"<tr><td class=\"num\">{FormatStamp(t.DateTime)}</td>" +
                                 $"<td class=\"member\">{Esc(t.MemberUsername)}</td>" +
                                 $"<td>{typeText}</td>" +
                                 $"<td><span class=\"type\">{Esc(pmName)}</span></td>" +
                                 $"<td class=\"right num\">{cell}</td>" +
                                 $"<td class=\"right num\">{bal}</td></tr>");
                }
                b.AppendLine("</tbody></table>");
            }

            // ── Time Credits table ──
            if (sections.HasFlag(ReportSections.TimeCredits) && timeCredits.Count > 0)
            {
                // Lists every time credit in the payload, with the amount granted and the amount
                // used.
                b.AppendLine("<h2>Time Credits</h2>");
                b.AppendLine("<table><thead><tr><th>ActionDate</th><th>Added</th><th>Member</th><th class=\"right\">Amount</th><th class=\"right\">Used</th><th>Status</th><th>Payment</th><th class=\"right\">Balance Used</th><th>Added By</th></tr></thead><tbody>");
                foreach (var t in timeCredits.OrderByDescending(x => x.IsPaid && x.PaidAt.HasValue ? x.PaidAt.Value : (x.IsVoided && x.VoidedAt.HasValue ? x.VoidedAt.Value : x.AddedAt)))
                {
                    var actionDate = t.IsPaid && t.PaidAt.HasValue ? t.PaidAt.Value : (t.IsVoided && t.VoidedAt.HasValue ? t.VoidedAt.Value : t.AddedAt);
                    string statusTag = t.IsVoided ? "<span class=\"pill voided\">Voided</span>" : t.IsPaid ? "<span class=\"pill paid\">Paid</span>" : "<span class=\"pill unpaid\">Unpaid</span>";
                    var paymentCombined = !string.IsNullOrWhiteSpace(t.PaymentMethodName) && !string.IsNullOrWhiteSpace(t.BankAccountName)
                        ? t.PaymentMethodName + " (" + t.BankAccountName + ")"
                        : t.PaymentMethodName;
                    var paymentCell = t.IsPaid && !string.IsNullOrWhiteSpace(paymentCombined)
                        ? "<span class=\"type\">" + Esc(paymentCombined) + "</span>"
                        : "<span class=\"muted\">&mdash;</span>";
                    var balUsedCell = t.BalanceDeducted > 0 ? Money(t.BalanceDeducted) : "<span class=\"muted\">&mdash;</span>";
                    b.AppendLine($"<tr><td class=\"num\">{FormatStamp(actionDate)}</td>" +
                                 $"<td class=\"num\">{FormatStamp(t.AddedAt)}</td>" +
                                 $"<td class=\"member\">{Esc(t.MemberUsername)}</td>" +
                                 $"<td class=\"right num\">{Money(t.Amount)}</td><td class=\"right num\">{Money(t.AmountUsed)}</td>" +
                                 $"<td>{statusTag}</td><td>{paymentCell}</td>" +
                                 $"<td class=\"right num\">{balUsedCell}</td>" +
                                 $"<td class=\"muted\">{Esc(t.AddedByName)}</td></tr>");
                }
                b.AppendLine("</tbody></table>");
            }

            // ── Assigned Offers table ──
            if (sections.HasFlag(ReportSections.Offers) && offers.Count > 0)
            {
                // Lists every offer left after the cashback filter. Its dates are parsed from
                // strings at render time.
                b.AppendLine("<h2>Offers</h2>");
                b.AppendLine("<table><thead><tr><th>ActionDate</th><th>Added</th><th>Member</th><th>Offer</th><th class=\"right\">Price</th><th>Status</th><th>Payment</th><th class=\"right\">Balance Used</th></tr></thead><tbody>");
                // Offer dates other than PaidAt are strings. A missing or unparseable value gives
                // DateTime.MinValue, which sorts to the end of the newest-first order.
                foreach (var o in offers.OrderByDescending(x =>
                    x.IsPaid && x.PaidAt.HasValue ? x.PaidAt.Value :
                    (x.IsVoid && !string.IsNullOrEmpty(x.VoidedAt) && DateTime.TryParse(x.VoidedAt, out var d) ? d :
                     (!string.IsNullOrEmpty(x.AssignedAt) && DateTime.TryParse(x.AssignedAt, out var aa) ? aa : DateTime.MinValue))))
                {
                    var addedDt = !string.IsNullOrEmpty(o.AssignedAt) && DateTime.TryParse(o.AssignedAt, out var ad) ? ad : DateTime.MinValue;
                    var actionDt = o.IsPaid && o.PaidAt.HasValue ? o.PaidAt.Value
                        : (o.IsVoid && !string.IsNullOrEmpty(o.VoidedAt) && DateTime.TryParse(o.VoidedAt, out var vd) ? vd : addedDt);
                    // Voided takes precedence, then Consumed status, then paid or unpaid. A
                    // consumed offer is therefore shown as Consumed even if IsPaid is false.
                    string statusTag = o.IsVoid ? "<span class=\"pill voided\">Voided</span>" :
                        o.Status == MemberOfferStatus.Consumed ? "<span class=\"pill paid\">Consumed</span>" :
                        o.IsPaid ? "<span class=\"pill paid\">Paid</span>" : "<span class=\"pill unpaid\">Unpaid</span>";
                    var payCell = o.IsPaid ? "<span class=\"muted\">&mdash;</span>" : "<span class=\"muted\">&mdash;</span>";
                    // Balance use appears only when positive, otherwise a muted dash.
                    var balCell = o.BalanceDeducted > 0 ? Money(o.BalanceDeducted) : "<span class=\"muted\">&mdash;</span>";
                    // Price shows a dash when AssignedPrice is not positive, so free offers show a
                    // dash instead of a zero amount.
                    b.AppendLine($"<tr><td class=\"num\">{(actionDt == DateTime.MinValue ? "&mdash;" : FormatStamp(actionDt))}</td>" +
                                 $"<td class=\"num\">{(addedDt == DateTime.MinValue ? "&mdash;" : FormatStamp(addedDt))}</td>" +
                                 $"<td class=\"member\">{Esc(o.MemberUsername)}</td>" +
                                 $"<td>{Esc(o.OfferPackageName)}</td>" +
                                 $"<td class=\"right num\">{(o.AssignedPrice > 0 ? Money(o.AssignedPrice) : "<span class=\"muted\">&mdash;</span>")}</td>" +
                                 $"<td>{statusTag}</td><td>{payCell}</td>" +
                                 $"<td class=\"right num\">{balCell}</td></tr>");
                }
                b.AppendLine("</tbody></table>");
            }

            // The footer names the currency from CurrencyCatalog with the same code used for every
            // Money call. Both name and symbol are escaped.
            var cur = CurrencyCatalog.Get(currencyCode);
            b.AppendLine($"<p class=\"foot\">Rennetor Server &bull; Financial Report &bull; values in {Esc(cur.Name)} ({Esc(cur.Symbol)})</p>");
            b.AppendLine("</div></body></html>");
            return b.ToString();
        }

        // ── Helpers ──

        /// <summary>
        /// Extract payment-method name from the ActivityLog.Details column:
        /// the text between " via " and the first " | " that follows it.
        /// Returns null when that pattern is not found.
        /// </summary>
        private static string? ExtractPmFromDetails(string details)
        {
            // Takes the text between " via " and " | ". Example: "Top-up via Cash | id 5" gives
            // "Cash". The search finds the first " | " in the whole string, so when that separator
            // comes before " via " the result is null.
            var viaIdx = details.IndexOf(" via ");
            var pipeIdx = details.IndexOf(" | ");
            if (viaIdx < 0 || pipeIdx <= viaIdx) return null;
            return details.Substring(viaIdx + 5, pipeIdx - viaIdx - 5);
        }

        /// <summary>
        /// Standalone product cash = NetPrice minus balance and bonus deductions.
        /// Only counts paid, non-void products.
        /// </summary>
        private static decimal StandaloneProductCashRevenue(List<SessionProduct> standaloneProducts)
        {
            // A product paid entirely by balance and bonus adds zero. Example: NetPrice 20 with 5
            // balance and 3 bonus adds 12.
            return standaloneProducts.Where(p => p.IsPaid && !p.IsVoid)
                .Sum(p => p.NetPrice - p.BalanceDeducted - p.BonusDeducted);
        }

        /// <summary>
        /// Uses a three-step lookup: a non-blank Note is returned as it is, then the Details
        /// pattern is tried, then PaymentMethod is mapped to a fixed name.
        /// </summary>
        private static string ResolvePaymentMethodName(ActivityLog t)
        {
            // Server stores payment-method name in Note and embeds it in Details as " via X".
            // Return Note first, then extract from Details if Note is empty (old rows), then fall back to mapping.
            if (!string.IsNullOrWhiteSpace(t.Note)) return t.Note;
            var fromDetails = ExtractPmFromDetails(t.Details);
            // Any PaymentType other than Cash, Card or External maps to "Balance".
            return fromDetails ?? t.PaymentMethod switch
            {
                PaymentType.Cash     => "Cash",
                PaymentType.Card     => "Card",
                PaymentType.External => "External",
                _                    => "Balance"
            };
        }

        /// <summary>
        /// Gives a short label for each known balance action. Every other action string, including
        /// top-ups, becomes "Top-up".
        /// </summary>
        private static string TransactionTypeLabel(string action) => action switch
        {
            "balance_withdrawn"    => "Withdraw",
            "balance_used_session" => "Session",
            "balance_used_product" => "Product",
            "balance_used_credit"  => "Time Credit",
            "balance_transfer"     => "Transfer",
            _                      => "Top-up"
        };

        /// <summary>Outer card: a labeled group containing its own colored chips.</summary>
        private static void ChipGroup(StringBuilder sb, string title)
            => sb.AppendLine($"<h2>{title}</h2><div class=\"chips\">");

        /// <summary>
        /// Closes the div opened by ChipGroup, so every ChipGroup call must be paired with one
        /// ChipGroupEnd.
        /// </summary>
        private static void ChipGroupEnd(StringBuilder sb) => sb.AppendLine("</div>");

        /// <summary>Inner colored chip: title + all field-value pairs.</summary>
        private static void Chip(StringBuilder sb, string bucketLabel, string variant, params (string val, string lbl)[] numbers)
        {
            // An empty variant leaves only the base chip class, so the stripe keeps the default
            // steel colour. "good" and "bad" switch the stripe and value colours.
            sb.AppendLine($"<div class=\"chip {variant}\"><div class=\"chip-hd\">{bucketLabel}</div><div class=\"chip-nums\">");
            foreach (var (val, lbl) in numbers)
                sb.AppendLine($"<div class=\"chip-num\"><span class=\"val\">{val}</span><span class=\"lbl\">{lbl}</span></div>");
            sb.AppendLine("</div></div>");
        }

        /// <summary>
        /// Writes one card div using the .card classes of the stylesheet. The variant picks the
        /// accent, good, warn or bad stripe, and an empty variant keeps the default.
        /// </summary>
        private static void Card(StringBuilder sb, string val, string lbl, string variant = "")
        {
            sb.AppendLine($"<div class=\"card {variant}\"><div class=\"val\">{val}</div><div class=\"lbl\">{lbl}</div></div>");
        }

        /// <summary>
        /// The ampersand is replaced first, so entities produced by the later replacements are not
        /// escaped again. Example: "&lt;b&gt;&amp;" becomes "&amp;lt;b&amp;gt;&amp;amp;".
        /// </summary>
        private static string Esc(string s) => s
            .Replace("&", "&amp;").Replace("<", "&lt;")
            .Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

        /// <summary>Validate HH:mm — 00–23 hours, 00–59 minutes.</summary>
        private static bool IsValidTime(string text)
        {
            // int.TryParse accepts unpadded parts, so "7:5" passes and means 07:05. Surrounding
            // spaces are trimmed, while "24:00", "12" and "12:00:00" all fail.
            var parts = text.Trim().Split(':');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)) return false;
            return h >= 0 && h <= 23 && m >= 0 && m <= 59;
        }

        /// <summary>Combine a date with an HH:mm string into a full DateTime.</summary>
        private static DateTime ComposeDateTime(DateTime date, string timeText)
        {
            // The time of day on the given date is dropped first, then the hours and minutes are
            // added, so seconds are always zero. Example: To "23:59" gives 23:59:00, and a
            // timestamp at 23:59:30 is then outside an inclusive range ending there. Text that
            // does not parse gives midnight.
            var parts = timeText.Trim().Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out var h) && int.TryParse(parts[1], out var m))
                return date.Date.AddHours(h).AddMinutes(m);
            return date.Date; // fallback
        }

        /// <summary>
        /// Both ends are inclusive, so a timestamp exactly equal to from or to is in range.
        /// </summary>
        private static bool InRange(DateTime dt, DateTime from, DateTime to) =>
            dt >= from && dt <= to;

        // ── Bucket helpers ──
        private readonly struct Bucket
        {
            /// <summary>
            /// Number of records in the bucket. The three amounts below default to zero where a
            /// helper does not set them.
            /// </summary>
            public int Count { get; init; }
            public decimal A { get; init; }    // typically Net
            public decimal B { get; init; }    // typically Gross
            public decimal Tax { get; init; }   // typically total tax for this bucket
        }

        /// <summary>
        /// Splits sessions into three buckets. Paid needs DatePaid in range, voided needs VoidedAt
        /// (or EndTime) in range, and unpaid needs no date. The first result is their sum, so
        /// sessions paid or voided outside the range appear in none of them.
        /// </summary>
        private static (Bucket t, Bucket p, Bucket u, Bucket d) BucketSessions(
            List<Session> sessions, DateTime from, DateTime to)
        {
            Bucket Of(IEnumerable<Session> src)
            {
                var l = src.ToList();
                return new Bucket { Count = l.Count, A = l.Sum(s => s.TotalCost - s.BalanceDeducted), B = l.Sum(s => s.TotalCost), Tax = l.Sum(s => s.TaxAmount) };
            }
            // A paid session without DatePaid is excluded, even when it is otherwise valid.
            var paid   = Of(sessions.Where(s => s.IsPaid && !s.IsVoid && s.DatePaid.HasValue && InRange(s.DatePaid.Value, from, to)));
            var unpaid = Of(sessions.Where(s => !s.IsPaid && !s.IsVoid));
            // A voided session with neither VoidedAt nor EndTime cannot be placed in time and is
            // left out.
            var void_  = Of(sessions.Where(s => s.IsVoid && (s.VoidedAt ?? s.EndTime).HasValue
                                                 && InRange((s.VoidedAt ?? s.EndTime)!.Value, from, to)));
            // The total is built by adding the three buckets rather than by a fresh pass over the
            // list, so it always equals their sum.
            return (new Bucket { Count = paid.Count + unpaid.Count + void_.Count,
                                  A = paid.A + unpaid.A + void_.A, B = paid.B + unpaid.B + void_.B,
                                  Tax = paid.Tax + unpaid.Tax + void_.Tax }, paid, unpaid, void_);
        }

        /// <summary>
        /// Time credits use the same paid, unpaid and voided rules as sessions, with PaidAt and
        /// VoidedAt. Tax is never set, so it stays zero.
        /// </summary>
        private static (Bucket t, Bucket p, Bucket u, Bucket d) BucketTimeCredits(
            List<MemberTimeCredit> timeCredits, DateTime from, DateTime to)
        {
            Bucket Of(IEnumerable<MemberTimeCredit> src)
            {
                var l = src.ToList();
                return new Bucket { Count = l.Count, A = l.Sum(t => t.Amount - t.BalanceDeducted), B = l.Sum(t => t.Amount) };
            }
            // A paid credit without PaidAt is excluded, just like a paid session without DatePaid.
            var paid   = Of(timeCredits.Where(t => t.IsPaid && !t.IsVoided && t.PaidAt.HasValue && InRange(t.PaidAt.Value, from, to)));
            var unpaid = Of(timeCredits.Where(t => !t.IsPaid && !t.IsVoided));
            var del    = Of(timeCredits.Where(t => t.IsVoided && t.VoidedAt.HasValue && InRange(t.VoidedAt.Value, from, to)));
            return (new Bucket { Count = paid.Count + unpaid.Count + del.Count,
                                  A = paid.A + unpaid.A + del.A, B = paid.B + unpaid.B + del.B }, paid, unpaid, del);
        }

        /// <summary>
        /// Returns the four buckets together with the three product lists, so that ProductProfit
        /// can run over exactly the items that were counted. B is not set and stays zero.
        /// </summary>
        private static (Bucket t, Bucket p, Bucket u, Bucket d,
                        List<SessionProduct> paid, List<SessionProduct> unpaid, List<SessionProduct> void_)
        BucketProducts(List<(Session? sess, SessionProduct p)> allProducts, DateTime from, DateTime to)
        {
            // The owning sessions are dropped, because the bucket rules use only the product's own
            // IsPaid, IsVoid, PaidAt and VoidedAt.
            var src = allProducts.Select(x => x.p).ToList();
            Bucket Of(List<SessionProduct> list) => new() { Count = list.Count, A = list.Sum(p => p.NetPrice), Tax = list.Sum(p => p.TaxAmount) };
            var paid   = src.Where(p => p.IsPaid && !p.IsVoid && p.PaidAt.HasValue && InRange(p.PaidAt.Value, from, to)).ToList();
            var unpaid = src.Where(p => !p.IsPaid && !p.IsVoid).ToList();
            var del    = src.Where(p => p.IsVoid && p.VoidedAt.HasValue && InRange(p.VoidedAt.Value, from, to)).ToList();
            var pb = Of(paid); var ub = Of(unpaid); var db = Of(del);
            return (new Bucket { Count = pb.Count + ub.Count + db.Count,
                                  A = pb.A + ub.A + db.A, Tax = pb.Tax + ub.Tax + db.Tax }, pb, ub, db, paid, unpaid, del);
        }

        // Product profit = NetPrice − CostPrice × quantity − TaxAmount
        private static decimal ProductProfit(IEnumerable<SessionProduct> products) =>
            products.Sum(p => p.NetPrice - p.CostPrice * p.Quantity - p.TaxAmount);

        /// <summary>
        /// Offers use the same bucket rules as sessions. VoidedAt is a string here and must parse
        /// to count as voided in range.
        /// </summary>
        private static (Bucket t, Bucket p, Bucket u, Bucket d) BucketOffers(
            List<MemberOffer> offers, DateTime from, DateTime to)
        {
            Bucket Of(IEnumerable<MemberOffer> src)
            {
                var l = src.ToList();
                // NetPrice = AssignedPrice - BalanceDeducted (consistent with session/product buckets)
                return new Bucket { Count = l.Count, A = l.Sum(o => o.AssignedPrice - o.BalanceDeducted), B = l.Sum(o => o.AssignedPrice) };
            }
            // Paid: IsPaid && !IsVoid && PaidAt in range
            var paid = Of(offers.Where(o => o.IsPaid && !o.IsVoid && o.PaidAt.HasValue && InRange(o.PaidAt.Value, from, to)));
            // Unpaid: not IsPaid and not Void
            var unpaid = Of(offers.Where(o => !o.IsPaid && !o.IsVoid));
            // Voided: IsVoid && VoidedAt in range
            var void_ = Of(offers.Where(o => o.IsVoid && !string.IsNullOrEmpty(o.VoidedAt)
                                             && DateTime.TryParse(o.VoidedAt, out var vd) && InRange(vd, from, to)));
            return (new Bucket { Count = paid.Count + unpaid.Count + void_.Count,
                                  A = paid.A + unpaid.A + void_.A, B = paid.B + unpaid.B + void_.B }, paid, unpaid, void_);
        }

        /// <summary>
        /// Splits transactions only by IsVoid, with no date or IsPaid check. The counts of the two
        /// parts always add up to the total.
        /// </summary>
        private static (Bucket t, Bucket p, Bucket u) BucketBalance(List<ActivityLog> balanceTransactions)
        {
            // These voided transactions become the third returned bucket.
            var voidsIn = balanceTransactions.Where(t => t.IsVoid).ToList();
            var p = new Bucket { Count = voidsIn.Count, A = voidsIn.Sum(t => t.Cost) };
            var active = balanceTransactions.Where(t => !t.IsVoid).ToList();
            var u = new Bucket { Count = active.Count, A = active.Sum(t => t.Cost) };
            // Returns total, then non-void, then voided, which is the order BuildHtml destructures
            // into balanceBkt, balanceNonVoidBkt and balanceVoidBkt.
            return (new Bucket { Count = balanceTransactions.Count, A = balanceTransactions.Sum(t => t.Cost) }, u, p);
        }
    }
}
