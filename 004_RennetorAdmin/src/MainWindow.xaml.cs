/*
 * Hosts the admin console's main window and routes its UI events to the shared MainViewModel,
 * which is created in the constructor and used as DataContext. Login overlay, idle timeout, menus,
 * sidebar, toolbar buttons and keyboard shortcuts all drive that view model or open child windows
 * fed with its AdminSvc and CacheSvc. Server events such as member creation, session-ended notices
 * and activity-log ranges are handled by subscriptions made once at startup. Each handler switches
 * to the UI thread through the Dispatcher before touching controls. Mouse and keyboard input
 * resets an idle clock, and a one-second timer compares that clock with the view model's timeout
 * to warn first and then lock the console.
 */
using Rennetor.Admin.ViewModels;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rennetor.Shared;

namespace Rennetor.Admin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ticks once per second to check idle time. It is created and started only by
        /// SetupIdleTimer.
        /// </summary>
        System.Windows.Threading.DispatcherTimer? _idleTimer;
        /// <summary>
        /// Time of the last mouse or key input. The PreProcessInput hook, the warning callback and
        /// the overlay-hidden handler all reset it.
        /// </summary>
        DateTime _lastActivity = DateTime.Now;
        /// <summary>
        /// Set while an inactivity warning is open. While it is set, the timer neither shows a
        /// second warning nor raises the overlay itself.
        /// </summary>
        bool _warningShown;
        /// <summary>
        /// Username from the latest MemberAdded event, waiting for the matching MemberAddedFull
        /// event. Null means nothing is pending.
        /// </summary>
        string? _pendingOpenUsername;
        /// <summary>
        /// The single open mini logouts window, or null once it has closed.
        /// </summary>
        MiniLogoutsWindow? _miniLogoutsWindow;

        public MainWindow()
        {
            InitializeComponent();
            try
            {
                // Everything after InitializeComponent depends on this view model. If its
                // constructor or any setup step throws, the rest of the block is skipped and only
                // the error box is shown.
                var vm = new MainViewModel();
                DataContext = vm;
                SetupIdleTimer(vm);
                SetupMemberCreatedHandler(vm);
                SetupMiniLogoutsWindow(vm);

                PreviewKeyDown += MainWindow_PreviewKeyDown;
                StateChanged += MainWindow_StateChanged;

                // When the overlay hides, clear the credentials and reset idle state.
                // When the overlay shows, close all child windows and focus the username field.
                vm.PropertyChanged += (_, e) =>
                {
                    // Only changes to the overlay flag matter here. All other property
                    // notifications return straight away.
                    if (e.PropertyName != nameof(vm.ShowLoginOverlay)) return;
                    if (!vm.ShowLoginOverlay)
                    {
                        // Runs synchronously on the UI thread. The password box and AdminPass are
                        // emptied at once, and the idle clock restarts from now, so a fresh login
                        // is not counted as idle time.
                        Dispatcher.Invoke(() =>
                        {
                            LoginPwdBox.Clear();
                            vm.AdminPass  = "";
                            _lastActivity = DateTime.Now;
                            _warningShown = false;
                        });
                    }
                    else
                    {
                        // Queued at Input priority, which is lower than Render. The overlay is
                        // therefore drawn before child windows are closed and focus moves to its
                        // username box.
                        Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Input,
                            () =>
                            {
                                CloseAllChildWindows();
                                FocusLoginUsername();
                            });
                    }
                };

                // ContentRendered fires after the window is fully visible, so the
                // overlay's username field can take focus safely here.
                ContentRendered += (_, _) =>
                {
                    if (vm.ShowLoginOverlay)
                        FocusLoginUsername();
                };
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Initilizing Error:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// SelectAll lets a returning admin type over the username that is still in the box.
        /// </summary>
        void FocusLoginUsername()
        {
            LoginUsernameBox.Focus();
            LoginUsernameBox.SelectAll();
        }


        void OverlayConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // The PasswordBox value is copied into AdminPass just before the command runs. The
                // password is held in the view model only from here until the overlay hides and
                // clears it.
                vm.AdminPass = LoginPwdBox.Password;
                vm.ConnectCommand.Execute(null);
            }
        }

        // ── Title bar ─────────────────────────────────────────────────────
        void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press on the custom title bar starts a window drag. DragMove
            // would throw if the left button were not held.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        void AdminMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void AdminMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between Maximized and Normal. The button glyph is then set from the
            // resulting state, so the icon always matches the window.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            if (AdminMaxBtn != null) AdminMaxBtn.Content = WindowState == WindowState.Maximized ? "❒" : "□";
        }
        void AdminClose_Click(object sender, RoutedEventArgs e) => Close();

        // ── Sidebar collapse ───────────────────────────────────────────────
        const double SidebarExpandedWidth = 220;
        const double SidebarCollapsedWidth = 72;
        /// <summary>
        /// False at start, so the sidebar opens at the expanded width of 220.
        /// </summary>
        bool _sidebarCollapsed;

        void SidebarToggle_Click(object sender, RoutedEventArgs e)
        {
            // A collapsed sidebar is 72 wide. At that width only icons fit, so the brand, header
            // and every text block tagged NavLabel are collapsed together.
            _sidebarCollapsed = !_sidebarCollapsed;
            SidebarColumn.Width = new GridLength(_sidebarCollapsed ? SidebarCollapsedWidth : SidebarExpandedWidth);
            var textVisibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;
            BrandTitleText.Visibility = textVisibility;
            BrandSubtitleText.Visibility = textVisibility;
            MenuHeaderText.Visibility = textVisibility;
            foreach (var tb in FindTaggedTextBlocks(SidebarBorder, "NavLabel"))
                tb.Visibility = textVisibility;
            SidebarToggleIcon.Text = _sidebarCollapsed ? "›" : "‹";
            SidebarToggleBtn.ToolTip = _sidebarCollapsed ? "Expand sidebar" : "Collapse sidebar";
        }

        // Walk the visual tree and return every TextBlock whose Tag equals the
        // requested tag.
        static IEnumerable<TextBlock> FindTaggedTextBlocks(DependencyObject root, string tag)
        {
            // Depth-first walk over the visual tree. Matches are yielded lazily, so the tree is
            // only walked while the caller enumerates.
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                // Tag is compared as a string. A non-string or null Tag never matches.
                if (child is TextBlock tb && tag.Equals(tb.Tag as string))
                    yield return tb;
                // The walk also recurses into a TextBlock that has just matched, so nested tagged
                // elements are found as well.
                foreach (var nested in FindTaggedTextBlocks(child, tag))
                    yield return nested;
            }
        }

        // ── Menu handlers ─────────────────────────────────────────────────
        void MenuOfferAnalytics_Click(object sender, RoutedEventArgs e)
        {
            // Each menu click creates a new non-modal window owned by this one. Repeated clicks
            // open separate windows, and all of them are closed by CloseAllChildWindows or
            // OnClosing.
            if (DataContext is MainViewModel vm)
                new OfferAnalyticsWindow(vm.AdminSvc) { Owner = this }.Show();
        }

        void MenuLeaderboardReport_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                new LeaderboardReportWindow(vm.AdminSvc) { Owner = this }.Show();
        }

        void MenuFinancialAdjustments_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                new FinancialAdjustmentsWindow(vm.AdminSvc) { Owner = this }.Show();
        }

        void MenuBalanceAdjustment_Click(object sender, RoutedEventArgs e)
        {
            // The balance window also gets the view model's current currency code.
            if (DataContext is MainViewModel vm)
                new BalanceAdjustmentWindow(vm.AdminSvc, vm.CurrentCurrencyCode) { Owner = this }.Show();
        }

        /// <summary>
        /// The export is asynchronous. A one-shot handler is subscribed to ActivityLogRangeReceived
        /// before the range is requested, and it builds and saves the CSV when the logs arrive.
        /// </summary>
        void MenuExportLogs_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            var dlg = new ExportLogsDialog { Owner = this };
            // Only an OK result (true) continues. A cancelled dialog or a null result exports
            // nothing.
            if (dlg.ShowDialog() != true) return;

            var from = dlg.DateFrom;
            var to   = dlg.DateTo;
            var types = dlg.SelectedTypes;
            var sep   = dlg.Separator;

            // Declared as null first so the lambda can refer to itself and unsubscribe.
            Action<List<ActivityLog>>? oneShot = null;
            oneShot = logs =>
            {
                // Unsubscribes before doing any work. The handler acts only on the first range
                // event raised after subscribing, and later responses do not export again.
                vm.AdminSvc.ActivityLogRangeReceived -= oneShot;
                Dispatcher.Invoke(() =>
                {
                    // Filtering by the chosen log types happens here on the client, not in the
                    // request. Rows are sorted by DateTime in ascending order.
                    var filtered = logs
                        .Where(l => types.Contains(l.LogType))
                        .OrderBy(l => l.DateTime)
                        .ToList();

                    // The header order must match the value order in each row array below. A
                    // column added to one must be added to the other at the same position.
                    var headers = new[] { "DateTime", "LogType", "Action", "EmployeeName", "MemberUsername",
                                          "ComputerNumber", "IpAddress", "Details", "Note",
                                          "IsFinancial", "Cost", "UserBalance", "PaymentMethod", "IsPaid" };
                    var rows = filtered.Select(l => new object[]
                    {
                        l.DateTime, l.LogType, l.Action, l.EmployeeName, l.MemberUsername,
                        l.ComputerNumber, l.IpAddress, l.Details, l.Note,
                        l.IsFinancial, l.Cost, l.UserBalance, l.PaymentMethod, l.IsPaid
                    });

                    // Example: with a semicolon separator, each log becomes one line of 14 fields
                    // in the header order. The file name carries the two range ends formatted as
                    // yyyyMMdd.
                    var csv = CsvExport.Build(headers, rows, sep);
                    SaveCsvWithPicker(csv,
                        suggestedName: $"ActivityLogs_{from:yyyyMMdd}_{to:yyyyMMdd}.csv",
                        title: "Export Activity Logs",
                        rowCount: filtered.Count);
                });
            };

            // Subscribing before the request is sent means a fast reply cannot be raised before
            // the handler is attached.
            vm.AdminSvc.ActivityLogRangeReceived += oneShot;
            vm.AdminSvc.GetActivityLogsInRangeAsync(from, to);
        }

        /// <summary>
        /// async void because it is an event handler. The await inside is wrapped in try/catch, so
        /// a failing load is shown as a message and does not escape.
        /// </summary>
        async void MenuExportUsers_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            var dlg = new ExportUsersDialog { Owner = this };
            if (dlg.ShowDialog() != true) return;

            var fields = dlg.SelectedFields;
            var sep    = dlg.Separator;

            // Each chosen field supplies both its column label and a function that reads its value
            // from a Member. Headers and cells therefore stay aligned in the dialog's field order.
            void Export(List<Member> members)
            {
                var headers = fields.Select(f => f.Label);
                var rows    = members.Select(m => fields.Select(f => f.Value(m)));

                var csv = CsvExport.Build(headers, rows, sep);
                SaveCsvWithPicker(csv,
                    suggestedName: $"Users_{DateTime.Today:yyyyMMdd}.csv",
                    title: "Export Users",
                    rowCount: members.Count);
            }

            // Prefer members already loaded in the Members tab.
            // Fall back to the cache service if the Members tab has none loaded
            var loaded = vm.MembersVM.Members;
            if (loaded != null && loaded.Count > 0)
            {
                // A snapshot copy is taken, so later changes to the Members collection do not
                // affect the rows being written.
                Export(loaded.ToList());
                return;
            }

            try
            {
                // Only reached when the Members tab holds no rows or is null. The whole list then
                // comes from the cache service instead.
                Export(await vm.CacheSvc.Members.GetAsync());
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Could not load the member list:\n{ex.Message}",
                    "Export Users", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the CSV to the temp folder under the suggested name before the user is asked
        /// where to save. If the user cancels or the copy fails, the data remains at the temp path,
        /// and a message reports that path.
        /// </summary>
        void SaveCsvWithPicker(string csv, string suggestedName, string title, int rowCount)
        {
            string tempDir  = Path.GetTempPath();
            string tempPath = Path.Combine(tempDir, suggestedName);
            try
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file. An
                // existing temp file with the same name is overwritten.
                File.WriteAllText(tempPath, csv, new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Failed to write temporary file:\n{ex.Message}", title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title      = title,
                Filter     = "CSV File (*.csv)|*.csv",
                FileName   = suggestedName,
                DefaultExt = ".csv",
            };

            // ShowDialog(this) makes the picker modal to this window. Any result other than true
            // counts as cancel.
            if (dlg.ShowDialog(this) != true)
            {
                // User cancelled — file is still in temp
                DarkMessageBox.Show($"Export saved to temporary file:\n{tempPath}", title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // overwrite: true replaces a file the user chose to overwrite in the picker.
                File.Copy(tempPath, dlg.FileName, overwrite: true);
                // Removing the temp copy is best effort. A failure here is ignored, because the
                // export has already succeeded.
                try { File.Delete(tempPath); } catch { }
                DarkMessageBox.Show($"Exported {rowCount} row(s) to:\n{dlg.FileName}", title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show($"Failed to save to chosen location:\n{ex.Message}\n\nThe file is still available at:\n{tempPath}", title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        void MenuConnect_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.ShowLoginOverlayCommand.Execute(null);
        }

        void LoginBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in either login box runs the same steps as the Connect button: copy the
            // password, then execute ConnectCommand.
            if (e.Key == Key.Enter && DataContext is MainViewModel vm)
            {
                vm.AdminPass = LoginPwdBox.Password;
                vm.ConnectCommand.Execute(null);
            }
        }

        /// <summary>
        /// Activity is recorded application-wide through InputManager, so input in any window of
        /// the application resets the clock.
        /// </summary>
        void SetupIdleTimer(MainViewModel vm)
        {
            // Hook at PreProcessInput level — any mouse or key input counts as activity
            InputManager.Current.PreProcessInput += (s, e) =>
            {
                // Matching on the base MouseEventArgs means mouse movement counts as activity, not
                // just clicks.
                if (e.StagingItem.Input is MouseEventArgs or KeyEventArgs)
                    _lastActivity = DateTime.Now;
            };

            _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _idleTimer.Tick += (s, e) =>
            {
                // Read on every tick, so a timeout changed in the view model takes effect within a
                // second.
                int timeout = vm.AdminTimeoutMinutes;
                // A timeout of zero or less disables locking. Idle time is also ignored while not
                // connected.
                if (timeout <= 0 || !vm.IsConnected) return;

                double idleMin = (DateTime.Now - _lastActivity).TotalMinutes;
                // The warning starts ten seconds before the timeout. Example: a timeout of 5
                // minutes gives 5 − 0.1667 = 4.8333 minutes, so the warning opens at 4 min 50 s
                // idle.
                double warnMin = timeout - (10.0 / 60.0);

                // Locks straight away only when no warning is open. This covers the case where the
                // warning point was passed without one being shown.
                if (idleMin >= timeout && !_warningShown)
                {
                    vm.ShowLoginOverlay = true;
                    return;
                }

                // _warningShown is set before the window is created, so the next tick cannot open
                // a second warning while this one is being built.
                if (idleMin >= warnMin && !_warningShown)
                {
                    _warningShown = true;
                    // Open warning as a standalone topmost window so it floats above
                    // all admin windows without belonging to the main owner chain.
                    try
                    {
                        // The callback passed here restarts the idle clock and allows a new
                        // warning later.
                        var warningWin = new InactivityWarningWindow(vm, () =>
                        {
                            _lastActivity = DateTime.Now;
                            _warningShown = false;
                        });
                        // Unless the login overlay is showing, clear _warningShown when the
                        // window closes so the next timer cycle can show a fresh warning.
                        warningWin.Closed += (_, _) => { if (!vm.ShowLoginOverlay) _warningShown = false; };
                        // Topmost keeps the warning above the other windows even though it has no
                        // Owner.
                        warningWin.Topmost = true;
                        warningWin.Show();
                    }
                    catch { _warningShown = false; }
                }
            };
            _idleTimer.Start();
        }

        /// <summary>
        /// MemberAdded gives only a username and MemberAddedFull gives the complete Member. The
        /// pending field links the two, so the detail window opens only for the member whose
        /// creation was announced.
        /// </summary>
        void SetupMemberCreatedHandler(MainViewModel vm)
        {
            vm.AdminSvc.MemberAdded += username => _pendingOpenUsername = username;

            vm.AdminSvc.MemberAddedFull += member =>
            {
                // A full-member event with no announced username does nothing.
                if (_pendingOpenUsername == null) return;
                var username = _pendingOpenUsername;
                // The match ignores case. A different member's event leaves the pending name in
                // place, so a later matching event can still open the window.
                if (!member.Username.Equals(username, StringComparison.OrdinalIgnoreCase)) return;
                // Cleared before opening, so the same member's detail window is opened once.
                _pendingOpenUsername = null;
                // OpenSingle receives this window as owner together with the groups, top-up
                // methods and time-credit presets it needs.
                Dispatcher.Invoke(() =>
                    MemberDetailWindow.OpenSingle(member, vm.AdminSvc, vm.MembersVM.UserGroups,
                        vm.MembersVM.TopUpPaymentMethods,
                        vm.DashboardVM.TimeCreditAutoPresets, this, vm.CacheSvc));

            };
        }

        void SetupMiniLogoutsWindow(MainViewModel vm)
        {
            vm.AdminSvc.SessionEndedNotifyReceived += notice =>
            {
                // A notice that arrives while the mini window is already open returns here without
                // being added to it.
                Dispatcher.Invoke(() =>
                {
                    // Keeps at most one mini logouts window. The field is cleared when it closes,
                    // so the next session-ended notice creates a fresh one.
                    if (_miniLogoutsWindow != null) return;
                    _miniLogoutsWindow = new MiniLogoutsWindow(vm);
                    _miniLogoutsWindow.Closed += (_, _) => _miniLogoutsWindow = null;
                    _miniLogoutsWindow.AddNotice(notice);
                    _miniLogoutsWindow.Show(); // non-modal
                });
            };
        }

        /// <summary>
        /// Closes every other window in the application, including owned ones. A window that throws
        /// while closing is skipped, so the rest still close.
        /// </summary>
        void CloseAllChildWindows()
        {
            foreach (Window w in Application.Current.Windows)
                if (w != this)
                    try { w.Close(); }
                    catch { }
        }

        /// <summary>
        /// Null until the constructor has set the DataContext, or if it failed. Every handler below
        /// checks it first.
        /// </summary>
        MainViewModel? Vm => DataContext as MainViewModel;

        void Tb_GuestSales_Click(object sender, RoutedEventArgs e) => Vm?.ShowGuestSalesCommand.Execute(null);

        // Alt+digit shortcuts switch the sidebar pages. Alt combos arrive as
        // Key.System, so the real key is then read from SystemKey.
        void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts are inert when the view model is missing.
            if (Vm == null) return;

            // Don't intercept keystrokes when the user is typing in a text field.
            if (e.OriginalSource is System.Windows.Controls.TextBox || e.OriginalSource is System.Windows.Controls.PasswordBox)
                return;

            // The modifier state must be exactly Alt. Alt+Shift or Ctrl+Alt combinations fall
            // through to the F-key switch instead.
            if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
                switch (key)
                {
                    // Each digit is marked handled even when its Nav flag is false, so the
                    // keystroke is swallowed either way. Key.D0 selects Settings, the tenth page.
                    case Key.D1: if (Vm.NavDashboard)    Vm.ShowDashboardCommand.Execute(null);    e.Handled = true; break;
                    case Key.D2: if (Vm.NavMembers)      Vm.ShowMembersCommand.Execute(null);      e.Handled = true; break;
                    case Key.D3: if (Vm.NavBookings)     Vm.ShowBookingsCommand.Execute(null);     e.Handled = true; break;
                    case Key.D4: if (Vm.NavTraffic)      Vm.ShowTrafficCommand.Execute(null);      e.Handled = true; break;
                    case Key.D5: if (Vm.NavRequests)     Vm.ShowRequestsCommand.Execute(null);     e.Handled = true; break;
                    case Key.D6: if (Vm.NavDebts)        Vm.ShowDebtsCommand.Execute(null);        e.Handled = true; break;
                    case Key.D7: if (Vm.NavLogs)         Vm.ShowLogsCommand.Execute(null);         e.Handled = true; break;
                    case Key.D8: if (Vm.NavReports)      Vm.ShowReportsCommand.Execute(null);      e.Handled = true; break;
                    case Key.D9: if (Vm.NavStockControl) Vm.ShowStockControlCommand.Execute(null); e.Handled = true; break;
                    case Key.D0: if (Vm.NavSettings)     Vm.ShowSettingsCommand.Execute(null);     e.Handled = true; break;
                }
                return;
            }

            // While the login overlay is showing, toolbar F-key shortcuts are ignored.
            if (Vm.ShowLoginOverlay) return;

            // Toolbar F-key shortcuts. Add time, turn on and turn off only fire
            // when the corresponding toolbar action is enabled (its Can* predicate).
            switch (e.Key)
            {
                // F1, F3 and F4 always call their handlers. F2, F5 and F6 are consumed even when
                // their Can* check blocks the action.
                case Key.F1: Tb_NewMember_Click(this, e);                    e.Handled = true; break;
                case Key.F2: if (Vm.CanToolbarAddTime) Tb_AddTime_Click(this, e);  e.Handled = true; break;
                case Key.F3: Tb_AddBooking_Click(this, e);                   e.Handled = true; break;
                case Key.F4: Tb_GuestSales_Click(this, e);                   e.Handled = true; break;
                case Key.F5: if (Vm.CanToolbarTurnOn)  Tb_TurnOn_Click(this, e);   e.Handled = true; break;
                case Key.F6: if (Vm.CanToolbarTurnOff) Tb_TurnOff_Click(this, e);  e.Handled = true; break;
            }
        }

        // Toggles the notification log popup, so a second click dismisses it.
        void Tb_NotifLog_Click(object sender, RoutedEventArgs e)
        {
            NotifLogPopup.IsOpen = !NotifLogPopup.IsOpen;
        }

        void Tb_NewMember_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // Modal. The new member arrives later through the MemberAdded and MemberAddedFull
            // events handled in SetupMemberCreatedHandler.
            new NewMemberWindow(Vm.AdminSvc, Vm.MembersVM.UserGroups) { Owner = this }.ShowDialog();
        }

        internal async void Tb_AddTime_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // Adding time only applies on the Dashboard.
            if (!Vm.IsOnDashboard) return;

            // A multi-selection takes priority over the single selected tile. With neither,
            // targets stays null and the toast below is shown.
            var dash = Vm.DashboardVM;
            var targets = dash.HasMultiSelection
                ? dash.SelectedComputers.ToList()
                : dash.SelectedComputer is { } single
                    ? new List<ComputerTileViewModel> { single }
                    : null;

            if (targets == null || targets.Count == 0)
            {
                AdminToast.Show("No device selected.", isError: true);
                return;
            }

            // Seed the window with the real cost/hour of a single PC. For a batch
            // the per-PC rates can differ, so the window gets zero and each PC is
            // charged at its own rate below.
            decimal ratePerHour = targets.Count == 1 ? HourlyCost(targets[0]) : 0m;
            // The Balance method is left out. Only active methods are offered.
            var paymentMethods = dash.PaymentMethods
                .Where(pm => pm.IsActive && pm.Type != PaymentMethodType.Balance)
                .ToList();
            // Modal dialog. The total hours and the paid flag are read from it after it closes
            // with OK.
            var win = new AddTimeByDurationWindow(ratePerHour, Vm.AdminSvc.CurrentCurrencyCode, paymentMethods)
                          { Owner = this };
            if (win.ShowDialog() != true) return;

            // Credit each selected PC that has a member, one after another.
            foreach (var pc in targets)
            {
                // PCs without a member id are skipped, so credit goes only to occupied PCs.
                if (pc.MemberId is not int mid) continue;
                // Example: HourlyCost 13 and 1.5 hours give 19.5. Each PC is charged its own rate,
                // whatever ratePerHour the dialog was seeded with.
                decimal finalAmount = HourlyCost(pc) * win.TotalHours;
                // A zero or negative amount sends no request, for example when the PC's rate is
                // zero.
                if (finalAmount <= 0) continue;
                // Awaited one PC at a time. An exception stops the loop, and the remaining PCs get
                // no credit.
                await Vm.AdminSvc.AddTimeCreditAsync(mid, finalAmount, win.IsPaid);
            }
        }

        /// <summary>Per-PC hourly rate including the extra-player surcharge for
        /// players above the minimum player count.</summary>
        internal static decimal HourlyCost(ComputerTileViewModel c)
        {
            // Extra players are counted above MinPlayers and never go below zero. Example: rate
            // 10, MinPlayers 2, 4 players, extra cost 1.5 → 2 extras → 10 + 3 = 13. With 1 player
            // the result is just 10.
            int extras = Math.Max(0, c.ActiveSessionPlayerCount - c.MinPlayers);
            return c.RatePerHour + extras * c.ExtraPlayerCostPerHour;
        }

        async void Tb_AddBooking_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // Force-load the cache on first use so PcBookingSelections is ready
            if (Vm.BookingsVM.PcBookingSelections.Count == 0)
                await Vm.CacheSvc.Computers.GetAsync();

            var dash = Vm.DashboardVM;
            List<int>? preselected = null;
            // PCs are preselected only from the Dashboard selection. On other pages the booking
            // window opens with none preselected.
            if (Vm.IsOnDashboard)
            {
                preselected = dash.HasMultiSelection
                    ? dash.SelectedComputers.Select(c => c.Number).ToList()
                    : dash.SelectedComputer is { } single
                        ? new List<int> { single.Number }
                        : null;
            }
            // Passing null as the first argument opens the window for a new booking. Its PC
            // options come from PcBookingSelections and its members from the Bookings view.
            var win = new BookingEditWindow(null, Vm.BookingsVM.PcBookingSelections, preselected, Vm.BookingsVM.Members)
                          { Owner = this };
            // A booking is sent only when the dialog returns OK and produced a result.
            if (win.ShowDialog() == true && win.Result != null)
                await Vm.AdminSvc.AddBookingAsync(win.Result);
        }

        /// <summary>
        /// Unlike adding time, powering on does not require the Dashboard page. It uses whatever is
        /// selected on the Dashboard view model.
        /// </summary>
        async void Tb_TurnOn_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var dash = Vm.DashboardVM;
            var targets = dash.HasMultiSelection
                ? dash.SelectedComputers.ToList()
                : dash.SelectedComputer is { } single
                    ? new List<ComputerTileViewModel> { single }
                    : null;

            if (targets == null || targets.Count == 0)
            {
                AdminToast.Show("No device selected.", isError: true);
                return;
            }

            var nums = targets.Select(p => p.Number).ToList();
            // Every selected PC number goes in one batch request with the "Wol" command.
            await Vm.AdminSvc.BatchComputerCommandAsync(nums, "Wol");
        }

        async void Tb_TurnOff_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            var dash = Vm.DashboardVM;
            var targets = dash.HasMultiSelection
                ? dash.SelectedComputers.ToList()
                : dash.SelectedComputer is { } single
                    ? new List<ComputerTileViewModel> { single }
                    : null;

            if (targets == null || targets.Count == 0)
            {
                AdminToast.Show("No device selected.", isError: true);
                return;
            }

            // Example: one tile gives its Name in the prompt, and three tiles give "3 selected
            // PCs".
            string label = targets.Count == 1
                ? targets[0].Name
                : $"{targets.Count} selected PCs";
            // Only an explicit Yes sends the shutdown. Closing the box counts as No.
            var result = DarkMessageBox.Show($"Shut down {label}?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (result != MessageBoxResult.Yes) return;

            var nums = targets.Select(p => p.Number).ToList();

            // Single → direct "SHUTDOWN" command; multi → one "Shutdown" batch command.
            if (nums.Count == 1)
                await Vm.AdminSvc.SendCommandAsync(nums[0], "SHUTDOWN");
            else
                await Vm.AdminSvc.BatchComputerCommandAsync(nums, "Shutdown");
        }

        void ToolbarUserSearch_MemberChosen(object? sender, RoutedEventArgs e)
        {
            if (Vm == null) return;
            // Nothing happens when the search raises its event without a selected member.
            var member = ToolbarUserSearch.SelectedMember;
            if (member == null) return;
            MemberDetailWindow.OpenSingle(member, Vm.AdminSvc, Vm.MembersVM.UserGroups,
                Vm.MembersVM.TopUpPaymentMethods, Vm.DashboardVM.TimeCreditAutoPresets, this, Vm.CacheSvc);
            // The search box is cleared after the detail window opens, ready for the next lookup.
            ToolbarUserSearch.Clear();
        }

        // ── Graceful shutdown — close all child windows before closing the main window ──
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Confirm before shutdown
            var result = DarkMessageBox.Show(
                "Close Rennetor Admin?",
                "Exit Confirmation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // A No answer cancels the close, and the window and its children stay open.
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // The list is copied before any window closes, because closing windows changes
            // Application.Current.Windows while it is enumerated.
            var children = Application.Current.Windows
                .OfType<Window>()
                .Where(w => !ReferenceEquals(w, this))
                .ToList();
            foreach (var w in children)
                w.Close();

            // Called after the children are closed, so other Closing handlers run only once
            // shutdown is confirmed.
            base.OnClosing(e);
        }

        // ── Maximize chrome adjust — keeps borders flush with the screen ──
        void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // Runs on every state change, so the margin is also removed when leaving Maximized.
            if (WindowState == WindowState.Maximized)
            {
                // The window is borderless, but WPF still reports a window-frame
                // thickness when maximized. Reserve that as an outer margin so
                // the chrome frame sits 1:1 against the screen.
                double t = System.Windows.SystemParameters.WindowResizeBorderThickness.Left
                         + System.Windows.SystemParameters.WindowNonClientFrameThickness.Left;
                // Example: a resize border of 4 and a frame thickness of 4 give an 8-unit margin
                // on all four sides.
                RootGrid.Margin = new Thickness(t);
            }
            else
            {
                // In Normal or Minimized state there is no frame overhang, so the margin goes back
                // to zero.
                RootGrid.Margin = new Thickness(0);
            }
        }
    }
}
