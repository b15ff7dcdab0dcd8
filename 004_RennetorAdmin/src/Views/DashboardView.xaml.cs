/*
 * Code-behind for the admin dashboard view. It turns keyboard, mouse and context-menu input into
 * calls on DashboardViewModel and commands sent through the AdminService, and shows toasts,
 * dialogs and windows for events the service raises. The service is read from the view model's
 * private _svc field by reflection; Loaded subscribes this view to seven service events and
 * Unloaded removes them again, with _eventsWired and _wiredSvc keeping subscribe and unsubscribe
 * paired. Selection lives in the view model: SyncListViewFromVm pushes it into the list grid,
 * OnListViewSelectionChanged pulls grid changes back, and _syncingFromVm stops the two from
 * feeding each other. Context-menu items are enabled from tile state and permissions as each menu
 * opens, and Ctx_Click dispatches on the clicked item's name.
 */
using Rennetor.Admin.ViewModels;
using Rennetor.Admin.Windows;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Reflection;

namespace Rennetor.Admin.Views;

public partial class DashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The single task-manager window opened from the context menu; Ctx_Click sets it, and the
    /// window's Closed handler and CloseAllProcessWindows reset it to null.
    /// </summary>
    private ProcessListWindow? _processWindow;
    /// <summary>
    /// True between a successful WireAdminServiceEvents and the next UnwireAdminServiceEvents; it
    /// makes repeated Loaded events subscribe only once.
    /// </summary>
    private bool _eventsWired;
    /// <summary>
    /// The exact service instance the handlers were attached to, kept so Unloaded detaches from
    /// that instance even if DataContext or the view model's field has changed since.
    /// </summary>
    private Services.AdminService? _wiredSvc;

    // Set while the VM's selection is pushed into ListViewGrid.SelectedItems. Clearing and
    // re-adding items fires SelectionChanged; the guard makes OnListViewSelectionChanged a
    // no-op during that programmatic reset.
    private bool _syncingFromVm = false;

    /// <summary>
    /// Builds a Wake-on-LAN magic packet for the given MAC and broadcasts it once over UDP; an
    /// input that is not 12 hex digits after cleanup throws instead of sending.
    /// </summary>
    private static void WakeOnLan(string mac)
    {
        // Colon, dash and dot separators are removed, so "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF"
        // and "AABB.CCDD.EEFF" all reduce to the same 12 characters.
        mac = mac.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
        // Twelve hex characters are exactly six bytes; any other length is rejected before
        // parsing.
        if (mac.Length != 12) throw new System.ArgumentException("Invalid MAC address: " + mac);
        var macBytes = new byte[6];
        // Each pair of characters is parsed as base-16, so "AA" at index 0 becomes byte 0xAA; a
        // non-hex pair makes Convert.ToByte throw a FormatException.
        for (var i = 0; i < 6; i++) macBytes[i] = System.Convert.ToByte(mac.Substring(i * 2, 2), 16);
        // Packet size is 6 header bytes plus 16 copies of the 6-byte MAC: 6 + 16 × 6 = 102.
        var packet = new byte[102];
        // The first six bytes are all 0xFF, the synchronization header of the magic packet.
        for (var i = 0; i < 6; i++) packet[i] = 0xFF;
        // Copies start at offsets 6, 12, … 96, so the sixteenth copy ends exactly at byte 101, the
        // last index of the buffer.
        for (var i = 1; i <= 16; i++) System.Buffer.BlockCopy(macBytes, 0, packet, i * 6, 6);
        using var udp = new UdpClient();
        // Broadcast must be enabled on the socket, otherwise sending to the broadcast address is
        // refused.
        udp.EnableBroadcast = true;
        // Sent to the limited broadcast address on UDP port 9, so it reaches only the local
        // network segment.
        udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
    }

    /// <summary>
    /// Service events cannot be wired in the constructor because DataContext (and therefore the
    /// service) is normally not set yet; wiring is deferred to Loaded.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
        // Loaded can fire more than once as the view is re-shown; the _eventsWired guard in
        // WireAdminServiceEvents keeps this from adding duplicate handlers.
        Loaded   += (_, _) => WireAdminServiceEvents();
        // Detaching on Unloaded keeps the long-lived service from holding and calling into a view
        // that is no longer on screen.
        Unloaded += (_, _) => UnwireAdminServiceEvents();
        // Preview (tunnelling) routing lets the view see Ctrl+A before any child control handles
        // it.
        PreviewKeyDown += DashboardView_PreviewKeyDown;
    }

    /// <summary>
    /// Ctrl+A selects every computer in the view model and mirrors that selection into the list
    /// grid.
    /// </summary>
    private void DashboardView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+A or Ctrl+Alt+A pass through
        // unhandled.
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Don't hijack Ctrl+A inside text boxes — let the textbox's own select-all run.
            if (e.OriginalSource is TextBox || e.OriginalSource is PasswordBox) return;

            // Without a dashboard view model there is nothing to select, and the key is left
            // unhandled.
            if (DataContext is not DashboardViewModel vm) return;
            vm.SelectAll();
            // SelectAll changes only the view model, so the grid has to be synced explicitly for
            // the list view to show the same rows selected.
            SyncListViewFromVm(vm);
            // Marking the event handled stops the focused grid or other controls from running
            // their own select-all afterwards.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter in the single-PC message box sends the message through the same command the send
    /// button uses.
    /// </summary>
    private void MessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is not DashboardViewModel vm)
            return;
        // When the command cannot execute (for example no text or no target), Enter is left
        // unhandled and nothing is sent.
        if (!vm.SendMessageCommand.CanExecute(null))
            return;

        vm.SendMessageCommand.Execute(null);
        // Handled only after a send, so no other handler further along the route acts on the same
        // Enter.
        e.Handled = true;
    }

    /// <summary>
    /// Same Enter-to-send behaviour as MessageBox_KeyDown, but for the batch message box and its
    /// batch command.
    /// </summary>
    private void BatchMessageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is not DashboardViewModel vm) return;
        if (!vm.BatchSendMessageCommand.CanExecute(null)) return;

        vm.BatchSendMessageCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Same Enter-to-send behaviour for the warning box, executing SendWarningCommand.
    /// </summary>
    private void WarningBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        if (DataContext is not DashboardViewModel vm)
            return;
        if (!vm.SendWarningCommand.CanExecute(null))
            return;

        vm.SendWarningCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl plus mouse wheel over the tile area zooms tiles; without Ctrl the wheel is left to the
    /// ScrollViewer to scroll.
    /// </summary>
    private void TileScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (System.Windows.Input.Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (DataContext is not DashboardViewModel vm)
            return;

        // Each wheel event changes the size by a fixed 10 regardless of the delta's magnitude: a
        // notch up (+120) adds 10, a notch down subtracts 10. Any limits on TileSize belong to the
        // view model's setter.
        vm.TileSize += e.Delta > 0 ? 10 : -10;
        e.Handled = true;
    }

    /// <summary>
    /// Returns the view model's private _svc field through reflection, or null when DataContext is
    /// not a DashboardViewModel, the field is not found, or its value is not an AdminService.
    /// </summary>
    private Services.AdminService? GetSvc()
    {
        // GetField returns null for a missing field, and the null-conditional then yields null
        // instead of throwing.
        if (DataContext is DashboardViewModel vm)
            return typeof(DashboardViewModel).GetField("_svc",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.GetValue(vm) as Services.AdminService;
        return null;
    }

    // ---- Admin service event handling ----

    // Subscribe to AdminService events once the service is available. Called from Loaded.
    private void WireAdminServiceEvents()
    {
        // Prevents a second Loaded from attaching every handler again, which would make each event
        // show duplicate toasts and windows.
        if (_eventsWired) return;
        var svc = GetSvc();
        // If the service is not available yet, nothing is wired and _eventsWired stays false, so
        // the next Loaded tries again.
        if (svc is null) return;
        svc.ProcessListReceived         += OnProcessListReceived;
        svc.HelpRequestReceived         += OnHelpRequestReceived;
        svc.MessageReplyReceived        += OnMessageReplyReceived;
        svc.GameWishReceived            += OnGameWishReceived;
        svc.ClientBookingRequestReceived+= OnClientBookingRequestReceived;
        svc.ScreenshotReceived          += OnScreenshotReceived;
        svc.CommandResultReceived       += OnCommandResultReceived;
        // The instance is stored only after all seven subscriptions, and it is the one Unwire
        // later detaches from.
        _wiredSvc = svc;
        _eventsWired = true;
    }

    /// <summary>
    /// Reverses WireAdminServiceEvents on the stored instance and resets both fields so a later
    /// Loaded can wire again.
    /// </summary>
    private void UnwireAdminServiceEvents()
    {
        if (!_eventsWired) return;
        // Uses the stored instance rather than calling GetSvc, which could now return a different
        // service or null.
        var svc = _wiredSvc;
        if (svc is not null)
        {
            svc.ProcessListReceived         -= OnProcessListReceived;
            svc.HelpRequestReceived         -= OnHelpRequestReceived;
            svc.MessageReplyReceived        -= OnMessageReplyReceived;
            svc.GameWishReceived            -= OnGameWishReceived;
            svc.ClientBookingRequestReceived-= OnClientBookingRequestReceived;
            svc.ScreenshotReceived          -= OnScreenshotReceived;
            svc.CommandResultReceived       -= OnCommandResultReceived;
        }
        // Clearing both fields lets a later Loaded wire afresh, possibly to a new service
        // instance.
        _wiredSvc = null;
        _eventsWired = false;
    }

    /// <summary>
    /// Service events may be raised off the UI thread, so the speech cue and the toast are run
    /// through Dispatcher.Invoke.
    /// </summary>
    private void OnHelpRequestReceived(int pcNumber, string memberName, string message)
    {
        Dispatcher.Invoke(() =>
        {
            Services.TtsHelper.Speak("help-request");
            // A blank or whitespace message gives the short form; PC number 7 with member "Sam"
            // and no text shows "🆘 PC-07 (Sam) needs help!", while text gives "🆘 PC-07 (Sam):
            // <text>".
            var msg = string.IsNullOrWhiteSpace(message)
                ? $"🆘 PC-{pcNumber:D2} ({memberName}) needs help!"
                : $"🆘 PC-{pcNumber:D2} ({memberName}): {message}";
            AdminToast.Show(msg);
        });
    }

    /// <summary>
    /// Shows the member's reply to an admin message as a toast on the UI thread, with the PC number
    /// zero-padded to two digits.
    /// </summary>
    private void OnMessageReplyReceived(int pcNumber, string memberName, string replyText)
    {
        Dispatcher.Invoke(() =>
            AdminToast.Show($"💬 Reply from PC-{pcNumber:D2} ({memberName}): {replyText}"));
    }

    // A member requested a game via "Request new game" — surface a TTS chime + toast.
    private void OnGameWishReceived(GameWishInfo wish)
    {
        // Speaks the same "new-request" cue used for booking requests, then shows the member and
        // quoted game name.
        Dispatcher.Invoke(() =>
        {
            Services.TtsHelper.Speak("new-request");
            AdminToast.Show($"🎮 Game request from {wish.MemberName}: \"{wish.GameName}\"");
        });
    }

    // Client user asked for a booking — play a TTS chime.
    private void OnClientBookingRequestReceived(ClientBookingRequestInfo req)
    {
        // Only the speech cue is played; no toast is shown for booking requests.
        Dispatcher.Invoke(() =>
        {
            Services.TtsHelper.Speak("new-request");
        });
    }

    // A single-PC screenshot (MiScreenshot) comes back here and is offered for saving. While a
    // multi-screenshot window is open it sets SuppressScreenshotPopup and takes the shots itself.
    private void OnScreenshotReceived(int pcNumber, string imageBase64)
    {
        // The suppression flag is read from the wired service instance; if the view is not wired,
        // _wiredSvc is null and the popup is shown.
        if (_wiredSvc?.SuppressScreenshotPopup == true) return;
        // Queued rather than invoked: the save dialog is modal and must not hold the receive loop.
        Dispatcher.BeginInvoke(() => ScreenshotSaveHelper.SaveJpeg(imageBase64,
            $"PC-{pcNumber:D2}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg", Window.GetWindow(this)));
    }

    // Replies of raw PC commands (launch program, kill process) are shown as a toast.
    private void OnCommandResultReceived(int pcNumber, string command, bool success, string message)
    {
        // The toast's second argument is !success, the same flag this view passes for its error
        // toasts, so a failed command is shown that way; the text is "PC-05 <command>: <message>".
        AdminToast.Show($"PC-{pcNumber:D2} {command}: {message}", !success);
    }

    /// <summary>
    /// Closes every ProcessListWindow in the application, not only the one tracked in
    /// _processWindow, so at most one task-manager window stays open.
    /// </summary>
    private void CloseAllProcessWindows()
    {
        // ToList takes a snapshot first, because closing a window removes it from
        // Application.Current.Windows while it is being enumerated.
        foreach (var w in Application.Current.Windows.OfType<ProcessListWindow>().ToList())
            w.Close();
        // Reset explicitly in case the tracked window was already gone from the list and its
        // Closed handler never ran.
        _processWindow = null;
    }

    /// <summary>
    /// Delivers a TASKLIST reply to the open process window for that computer; a reply for a PC
    /// with no open window is dropped.
    /// </summary>
    private void OnProcessListReceived(int computerNumber, List<string> processes)
    {
        Dispatcher.Invoke(() =>
        {
            // The window is found by ComputerNumber rather than through _processWindow, so a reply
            // still lands if the field was reset or another path opened the window.
            var window = Application.Current.Windows
                .OfType<ProcessListWindow>()
                .FirstOrDefault(w => w.ComputerNumber == computerNumber);
            // If the admin closed the window before the reply arrived, the list is silently
            // discarded.
            if (window is null) return;
            window.Load(processes);
            window.Activate();
        });
    }

    // ---- Tile interactions ----

    private void OnTileClick(object sender, MouseButtonEventArgs e)
    {
        // The sender's DataContext is the tile view model; clicks on elements without one are
        // ignored.
        if (sender is not System.Windows.FrameworkElement element) return;
        if (element.DataContext is not ComputerTileViewModel tile) return;
        if (DataContext is not DashboardViewModel vm) return;

        // If click originated on a Button inside the tile (e.g. gear), let the Button handle it
        for (var src = e.OriginalSource as System.Windows.DependencyObject;
             src is not null && src != element;
             src = VisualTreeHelper.GetParent(src))
        {
            // Walking up from the clicked element to the tile, any Button along the way means the
            // button owns the click, so tile selection is skipped.
            if (src is System.Windows.Controls.Button) return;
        }

        // Modifier state is read at click time and passed on, so Ctrl toggles a tile and Shift
        // extends a range, as decided by SelectTile.
        var isCtrl  = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var isShift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Double-click without Ctrl/Shift opens the member window directly
        if (e.ClickCount == 2)
        {
            // A double-click with Ctrl or Shift held does nothing at all; the first click of the
            // pair has already updated the selection.
            if (!isCtrl && !isShift)
                OpenUserDetailsForTile(tile);
            return;
        }

        // Reached only for single clicks (ClickCount 1), because a double-click returns above.
        vm.SelectTile(tile, isCtrl, isShift);
    }

    /// <summary>
    /// Double-clicking a row of the list view opens the same member window as double-clicking a
    /// tile.
    /// </summary>
    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not DashboardViewModel) return;

        DependencyObject? src = e.OriginalSource as DependencyObject;
        // Walks up from the clicked visual to its DataGridRow; double-clicks on headers or empty
        // space find no row and do nothing.
        while (src is not null && src is not System.Windows.Controls.DataGridRow)
            src = VisualTreeHelper.GetParent(src);

        // Only rows bound to a ComputerTileViewModel open details; other rows are ignored.
        if (src is System.Windows.Controls.DataGridRow gridRow &&
            gridRow.DataContext is ComputerTileViewModel tile)
            OpenUserDetailsForTile(tile);
    }

    /// <summary>
    /// async void because it is started from event handlers; it opens the member editor for a tile
    /// by one of three routes: a directly resolved member, a guest member created or fetched for a
    /// free PC, or a username retry against a freshly read member cache.
    /// </summary>
    private async void OpenUserDetailsForTile(ComputerTileViewModel tile)
    {
        if (DataContext is not DashboardViewModel dvm) return;
        var mainWin = System.Windows.Window.GetWindow(this);
        // The main window's view model supplies the user groups, payment methods, presets and
        // cache the member window needs; without it nothing opens.
        if (mainWin?.DataContext is not MainViewModel mainVm) return;
        var svc = GetSvc();
        if (svc is null) return;

        // Find the member linked to this computer via ActiveMemberId or username
        var member = FindMemberForTile(tile, dvm);
        // FindMemberForTile returned no member, so the tile's in-use state decides between the
        // guest route and the cache retry.
        if (member is null)
        {
            // No member resolved for this tile.
            var ownerWin = Window.GetWindow(this);

            // A free PC has no session member, so its deterministic guest member is requested from
            // the service.
            if (!tile.IsInUse)
            {
                // Tile shows free: create (or fetch) the PC's guest member and open the editor
                // as soon as MemberUpdated reports it, through a one-shot handler.
                Action<Member>? guestOneShot = null;
                // Computed once before subscribing, so the handler compares incoming members
                // against the same guest username that FindMemberForTile's third pass would use.
                var expectedGuest  = GuestIdentity.UsernameFor(tile.Number, tile.Name);
                // Shared by the handler and the timeout continuation; whichever sets it to 1 first
                // is the one that unsubscribes.
                var guestDetached  = 0; // 0 = live, 1 = detached
                guestOneShot = found =>
                {
                    // MemberUpdated also carries unrelated member changes; anything whose username
                    // differs from the expected guest name, compared case-insensitively, is
                    // ignored.
                    if (!found.Username.Equals(expectedGuest, StringComparison.OrdinalIgnoreCase)) return;
                    // Interlocked.Exchange returns the old value, so only the first caller, a
                    // match or the timeout, sees 0 and removes the handler; the second finds 1 and
                    // does nothing.
                    if (Interlocked.Exchange(ref guestDetached, 1) == 0)
                        svc.MemberUpdated -= guestOneShot;
                    // The handler may run on whatever thread raises MemberUpdated, so the window
                    // is opened through Dispatcher.Invoke on the UI thread.
                    Dispatcher.Invoke(() => MemberDetailWindow.OpenSingle(
                        found, svc,
                        mainVm.MembersVM.UserGroups,
                        mainVm.MembersVM.TopUpPaymentMethods,
                        mainVm.DashboardVM.TimeCreditAutoPresets,
                        ownerWin, mainVm.CacheSvc));
                };
                // Subscribed before the request is sent, so a MemberUpdated raised while
                // GetOrCreateGuestMemberAsync is still in flight is not missed.
                svc.MemberUpdated += guestOneShot;

                await svc.GetOrCreateGuestMemberAsync(tile.Number);

                // Fallback: if no matching MemberUpdated arrives within 15s, detach the handler
                // so it can't accumulate.
                _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
                {
                    // After 15 seconds the handler is removed if no matching member has arrived,
                    // so repeated clicks on free tiles do not pile up subscriptions.
                    if (Interlocked.Exchange(ref guestDetached, 1) == 0)
                        svc.MemberUpdated -= guestOneShot;
                }, TaskScheduler.Default);
                // The window opens later through the one-shot handler, not on this path.
                return;
            }

            // Tile shows in use but FindMemberForTile didn't resolve it. Re-read the member cache
            // and retry by username before giving up.
            var username = tile.MemberName;
            // Re-reads the members from the cache service and matches on username only,
            // case-insensitively, unlike the ordinal username-or-full-name match in
            // FindMemberForTile.
            var fresh = await mainVm.CacheSvc.Members.GetAsync();
            var recovered = fresh.FirstOrDefault(m =>
                m.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
            // If the refreshed cache still has no such username, the click ends with no window and
            // no message.
            if (recovered is null) return;

            // Opened with the same lists and owner as the other two routes, so the editor behaves
            // the same however the member was found.
            MemberDetailWindow.OpenSingle(recovered, svc,
                mainVm.MembersVM.UserGroups,
                mainVm.MembersVM.TopUpPaymentMethods,
                mainVm.DashboardVM.TimeCreditAutoPresets,
                ownerWin, mainVm.CacheSvc);
            return;
        }

        // Normal route: FindMemberForTile resolved the member directly.
        MemberDetailWindow.OpenSingle(member, svc,
            mainVm.MembersVM.UserGroups,
            mainVm.MembersVM.TopUpPaymentMethods,
            mainVm.DashboardVM.TimeCreditAutoPresets,
            Window.GetWindow(this),
            mainVm.CacheSvc);
    }

    // Match the member who owns this tile. Three passes, in [authoritative → looser → guest] order:
    //   1. ActiveMemberId == MemberId — server-authoritative.
    //   2. First(m => m.Username == name || m.FullName == name) — match on the tile's member name.
    //   3. Guest username for the PC — last-resort match for tiles in the guest pool.
    // Returns null when nothing matches.
    private static Member? FindMemberForTile(ComputerTileViewModel tile, DashboardViewModel vm)
    {
        // Free PCs may retain a stale member name, so name/ActiveMemberId matching only runs
        // for PCs in use.
        if (tile.IsInUse)
        {
            // Pass 1 — ActiveMemberId (most authoritative when populated)
            var activeId = tile.GetComputer().ActiveMemberId;
            // ActiveMemberId is nullable; the pattern both checks for a value and unwraps it into
            // mid.
            if (activeId is int mid)
            {
                // An id without a matching member in vm.Members falls through to the name pass
                // instead of returning null.
                var byId = vm.Members.FirstOrDefault(m => m.Id == mid);
                if (byId is not null) return byId;
            }

            // Pass 2 — name match
            var byName = vm.Members.FirstOrDefault(m =>
                m.Username == tile.MemberName || m.FullName == tile.MemberName);
            // Pass 2 uses ordinal, case-sensitive equality and accepts either the username or the
            // full name, so a tile showing "Sam Lee" matches a member whose FullName is "Sam Lee".
            if (byName is not null) return byName;
        }

        // Pass 3 — guest pool by deterministic username.
        var guestUsername = GuestIdentity.UsernameFor(tile.Number, tile.Name);
        // Pass 3 runs for both free and in-use tiles and compares case-insensitively; it yields
        // null when the PC's guest member has not been created yet.
        return vm.Members.FirstOrDefault(m =>
            m.Username.Equals(guestUsername, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each time the list view becomes visible, the view model's current selection is copied into
    /// the grid, since tile clicks change only the view model.
    /// </summary>
    private void ListViewGrid_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // NewValue is the new IsVisible value; becoming hidden needs no sync.
        if (!(bool)e.NewValue!) return;
        if (DataContext is not DashboardViewModel vm) return;
        // Queued at Loaded priority so it runs after higher-priority dispatcher work, such as
        // layout, that follows the grid becoming visible.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => SyncListViewFromVm(vm)));
    }

    /// <summary>
    /// Replaces the grid's selection with exactly vm.SelectedComputers, in that order.
    /// </summary>
    private void SyncListViewFromVm(DashboardViewModel vm)
    {
        // Set before touching SelectedItems, because both Clear and Add raise SelectionChanged,
        // which would otherwise rebuild the view model's selection mid-copy.
        _syncingFromVm = true;
        try
        {
            // Clearing first means items deselected in the view model no longer stay selected in
            // the grid.
            ListViewGrid.SelectedItems.Clear();
            foreach (var t in vm.SelectedComputers)
                ListViewGrid.SelectedItems.Add(t);
        }
        finally
        {
            // Reset in finally so an exception during the copy cannot leave the grid permanently
            // ignoring the user's own selection changes.
            _syncingFromVm = false;
        }
    }

    /// <summary>
    /// Rebuilds the view model's selection from the grid's full SelectedItems on every user change,
    /// instead of applying only the added and removed deltas.
    /// </summary>
    private void OnListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignore the selection-sync event that fires while we're pushing VM state into the grid.
        if (_syncingFromVm) return;
        // The handler is meant for the DataGrid; any other sender is ignored.
        if (sender is not System.Windows.Controls.DataGrid grid) return;
        if (DataContext is not DashboardViewModel vm) return;

        // Snapshot taken before the view model is changed, because its properties may be bound
        // back to the grid.
        var selected = grid.SelectedItems.OfType<ComputerTileViewModel>().ToList();

        // IsSelected is cleared on every computer, not only the previously selected ones, so no
        // tile keeps a stale highlight.
        foreach (var t in vm.Computers) t.IsSelected = false;
        vm.SelectedComputers.Clear();

        // An empty grid selection clears SelectedComputer and refreshes the available actions,
        // then stops.
        if (selected.Count == 0)
        {
            vm.SelectedComputer = null;
            vm.RefreshActions();
            return;
        }

        // Grid order is kept, so the view model's list matches the grid's selection order.
        foreach (var t in selected)
        {
            t.IsSelected = true;
            vm.SelectedComputers.Add(t);
        }

        // Anchor on the most-recently-added item so SelectedComputer follows what the user
        // just clicked.
        var latestAdded = e.AddedItems.OfType<ComputerTileViewModel>().LastOrDefault();
        // When the change only removed items, AddedItems is empty and the last remaining item is
        // used: with A and B selected, Ctrl-clicking B off leaves A as SelectedComputer.
        vm.SelectedComputer = latestAdded ?? selected.Last();
        vm.RefreshActions();
    }

    /// <summary>
    /// Before a tile's context menu shows, it fixes which PC the menu acts on and sets every item's
    /// enabled and checked state for that tile.
    /// </summary>
    private void OnTileContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement el) return;
        if (el.DataContext is not ComputerTileViewModel tile) return;
        if (DataContext is not DashboardViewModel vm) return;

        // If right-clicking on an unselected tile, select only that tile; if right-clicking on a
        // selected tile (e.g. in a multi-select), preserve the set and anchor SelectedComputer to
        // the tile under the cursor so per-PC commands target the one who was clicked.
        if (!vm.SelectedComputers.Contains(tile))
            vm.SelectTile(tile);
        else
            vm.SelectedComputer = tile;

        // The menu's DataContext is set to the dashboard view model so bindings inside it resolve
        // against the dashboard and not the tile.
        if (el.ContextMenu is not null) el.ContextMenu.DataContext = vm;

        // Refreshes the view model's client flag for the now-selected tile before item states are
        // computed.
        vm.UpdateHasClientFlag();

        // Lift the bits that don't change per-item, so we don't recompute them for every menu item.
        if (el.ContextMenu is not null)
        {
            // "Has client" requires both an online connection and client software; a PC with the
            // client installed but offline counts as not having one here.
            var hasClient    = tile.IsConnected && tile.HasClient;
            var isOffline    = !tile.IsConnected;
            var isNonClient  = !tile.HasClient;
            var hasMac       = !string.IsNullOrWhiteSpace(tile.MacAddress);
            // Locked only counts as "purely locked" when the PC is not out of order; an
            // out-of-order PC that is also locked does not count.
            var purelyLocked = tile.IsLocked && !tile.IsOutOfOrder;
            var isAdmin      = tile.IsAdminMode;

            // These flags describe the tile under the cursor even when several tiles are selected;
            // multi-selection is checked separately inside.
            SetContextItemStates(el.ContextMenu.Items, tile, vm, isOffline, isNonClient,
                hasClient, hasMac, purelyLocked, isAdmin);
        }
    }

    // Per-item IsEnabled/IsChecked states for the tile context menu, matched by item name;
    // recurses into submenus.
    private static void SetContextItemStates(
        System.Collections.IEnumerable menuItems,
        ComputerTileViewModel tile, DashboardViewModel vm,
        bool isOffline, bool isNonClient, bool hasClient, bool hasMac,
        bool purelyLocked, bool isAdmin)
    {
        // Items that are not MenuItems, such as separators, are skipped.
        foreach (var mi in menuItems)
        {
            if (mi is not System.Windows.Controls.MenuItem m) continue;

            // Matching is by the item's Name in XAML; an unnamed or unlisted item falls to the
            // default case.
            switch (m.Name)
            {
                // Reserved, out of order and locked exclude each other: reserving is blocked while
                // the PC is purely locked or out of order.
                case "MiMarkReserved":
                    m.IsChecked = tile.IsReserved;
                    m.IsEnabled = vm.CanReservePerm && !purelyLocked && !tile.IsOutOfOrder;
                    break;
                // Out of order is blocked while purely locked or reserved; its check mark comes
                // from the view model's SelectedIsOOO rather than the tile.
                case "MiOutOfOrder":
                    m.IsChecked = vm.SelectedIsOOO;
                    m.IsEnabled = vm.CanOOOPerm && !purelyLocked && !tile.IsReserved;
                    break;
                // Locking is blocked while reserved or out of order; the check mark shows only a
                // plain lock, not the lock that comes with out of order.
                case "MiMarkLocked":
                    m.IsChecked = tile.IsLocked && !tile.IsOutOfOrder;
                    m.IsEnabled = vm.CanLockPerm && !tile.IsReserved && !tile.IsOutOfOrder;
                    break;
                // Turn on is allowed for any multi-selection, for non-client PCs, or for an
                // offline PC with a known MAC; an offline client PC with no MAC stays disabled.
                case "MiTurnOn":
                    m.IsEnabled = vm.HasMultiSelection || isNonClient || (isOffline && hasMac);
                    break;
                // Power and security items need a connected client for a single PC; with a
                // multi-selection they stay enabled and each target is handled later.
                case "MiTurnOff":
                    m.IsEnabled = vm.HasMultiSelection || hasClient;
                    break;
                case "MiRestart":
                    m.IsEnabled = vm.HasMultiSelection || hasClient;
                    break;
                case "MiSecOn":
                    m.IsEnabled = vm.HasMultiSelection || hasClient;
                    m.IsChecked = tile.IsSecurityEnabled;
                    break;
                case "MiSecOff":
                    m.IsEnabled = vm.HasMultiSelection || hasClient;
                    m.IsChecked = !tile.IsSecurityEnabled;
                    break;
                // Messages and warnings also require the PC not to be in admin mode and the
                // send-message permission.
                case "MiSendMsg":
                    m.IsEnabled = hasClient && !isAdmin && vm.CanSendMsgPerm;
                    break;
                case "MiSendWarning":
                    m.IsEnabled = hasClient && !isAdmin && vm.CanSendMsgPerm;
                    break;
                // Details open a single member window, so they are disabled whenever more than one
                // PC is selected.
                case "MiViewDetails":
                    m.IsEnabled = !vm.HasMultiSelection;
                    break;
                // Force update is offered only for a connected client PC without an active
                // session.
                case "MiForceUpdate":
                    m.IsEnabled = hasClient && !tile.IsInUse;
                    break;
                case "MiAdminLogin":
                    m.IsEnabled = !isAdmin && !vm.HasMultiSelection;
                    break;
                case "MiTaskMgr":
                    m.IsEnabled = hasClient && !vm.HasMultiSelection;
                    break;
                case "MiFileTransfer":
                    m.IsEnabled = hasClient && vm.CanFileTransferPerm;
                    break;
                case "MiRemoteDesktop":
                    m.IsEnabled = hasClient && !vm.HasMultiSelection && vm.CanRemoteDesktopPerm;
                    break;
                // With several PCs selected the batch stop command's own CanExecute decides;
                // otherwise the view model's CanLogout does.
                case "MiLogoutUser":
                    m.IsEnabled = vm.HasMultiSelection
                        ? vm.BatchStopCommand.CanExecute(null)
                        : vm.CanLogout;
                    break;
                case "MiAddProduct":
                case "MiAddTime":
                case "MiAddMoney":
                    m.IsEnabled = vm.HasSession && !isAdmin;
                    break;
                // Postpaid start follows the same batch-or-single rule as logout, using the batch
                // postpaid command.
                case "MiPostpaid":
                    m.IsEnabled = vm.HasMultiSelection
                        ? vm.BatchStartPostpaidCommand.CanExecute(null)
                        : vm.CanStart;
                    break;
                case "MiPostpaidUser":
                    m.IsEnabled = !vm.HasMultiSelection && vm.CanStart;
                    break;
                // All fixed-time starts share one rule, using the batch prepaid command for
                // multi-selection.
                case "Mi30Min":
                case "Mi1Hour":
                case "Mi2Hour":
                case "MenuLoginFixedTime":
                    m.IsEnabled = vm.HasMultiSelection
                        ? vm.BatchStartPrepaidCommand.CanExecute(null)
                        : vm.CanStart;
                    break;
                case "MiMove":
                    m.IsEnabled = vm.CanMove;
                    break;
                case "MiEnterAdminMode":
                    m.IsEnabled = vm.HasMultiSelection ? vm.CanBatchEnterAdminMode : vm.CanEnterAdminMode;
                    break;
                // These two items keep whatever state their bindings or XAML give them.
                case "MiAddBooking":
                case "MenuCurrentUser":
                    // Left as they are
                    break;
                // Every other named or unnamed item needs a connected client, which keeps items
                // added later disabled for offline PCs.
                default:
                    m.IsEnabled = hasClient;
                    break;
            }

            // Child items get the same rules recursively; the parent header itself has already
            // been set by the switch, through the default case if unlisted.
            if (m.Items.Count > 0)
                SetContextItemStates(m.Items, tile, vm, isOffline, isNonClient,
                    hasClient, hasMac, purelyLocked, isAdmin);
        }
    }

    // Same per-item state logic as the tile context menu, applied to the list view's named
    // context menu items.
    private void OnListContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // The list view's menu belongs to the whole grid, so the row under the cursor has to be
        // located to know which PC it is for.
        if (DataContext is not DashboardViewModel vm) return;

        // Walks up from the clicked visual to its DataGridRow, as in OnListDoubleClick.
        DependencyObject? src = e.OriginalSource as DependencyObject;
        while (src is not null && src is not System.Windows.Controls.DataGridRow)
            src = VisualTreeHelper.GetParent(src);

        // Same selection rule as the tile menu: an unselected row becomes the only selection, a
        // selected row only moves SelectedComputer.
        if (src is System.Windows.Controls.DataGridRow gridRow &&
            gridRow.DataContext is ComputerTileViewModel tile)
        {
            if (!vm.SelectedComputers.Contains(tile))
                vm.SelectTile(tile);
            else
                vm.SelectedComputer = tile;

            // Points the grid's menu at the dashboard view model so its bindings reach dashboard
            // state.
            if (ListViewGrid.ContextMenu is not null) ListViewGrid.ContextMenu.DataContext = vm;

            // Same derived flags as the tile menu; the rules below mirror SetContextItemStates
            // item by item.
            var hasClient = tile.IsConnected && tile.HasClient;
            var isOffline = !tile.IsConnected;
            var isNonClient = !tile.HasClient;
            var purelyLocked = tile.IsLocked && !tile.IsOutOfOrder;
            var isAdmin = tile.IsAdminMode;

            LMiSendMsg.IsEnabled = hasClient && !isAdmin && vm.CanSendMsgPerm;
            LMiSendWarning.IsEnabled = hasClient && !isAdmin && vm.CanSendMsgPerm;
            LMiTaskMgr.IsEnabled = hasClient && !vm.HasMultiSelection;
            LMiFileTransfer.IsEnabled = hasClient && vm.CanFileTransferPerm;
            LMiTurnOff.IsEnabled = vm.HasMultiSelection || hasClient;
            LMiRestart.IsEnabled = vm.HasMultiSelection || hasClient;
            LMiSecOn.IsEnabled = vm.HasMultiSelection || hasClient;
            LMiSecOn.IsChecked = tile.IsSecurityEnabled;
            LMiSecOff.IsEnabled = vm.HasMultiSelection || hasClient;
            LMiSecOff.IsChecked = !tile.IsSecurityEnabled;
            LMiScreenshot.IsEnabled = hasClient || vm.HasMultiSelection;
            LMiExplore.IsEnabled = hasClient;
            LMiLaunchApp.IsEnabled = hasClient;
            LMiVerify.IsEnabled = hasClient;
            LMiForceUpdate.IsEnabled = hasClient && !tile.IsInUse;
            LMiCloseClient.IsEnabled = hasClient;
            LMiRemoteDesktop.IsEnabled = hasClient && !vm.HasMultiSelection && vm.CanRemoteDesktopPerm;
            // The MAC check is written inline here; the result equals the tile menu's hasMac rule.
            LMiTurnOn.IsEnabled = vm.HasMultiSelection || isNonClient || (isOffline && !string.IsNullOrWhiteSpace(tile.MacAddress));
            LMiMove.IsEnabled = vm.CanMove;
            LMiPostpaid.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStartPostpaidCommand.CanExecute(null)
                : vm.CanStart;
            LMiPostpaidUser.IsEnabled = !vm.HasMultiSelection && vm.CanStart;
            LMi30Min.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStartPrepaidCommand.CanExecute(null)
                : vm.CanStart;
            LMi1Hour.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStartPrepaidCommand.CanExecute(null)
                : vm.CanStart;
            LMi2Hour.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStartPrepaidCommand.CanExecute(null)
                : vm.CanStart;
            LMenuLoginFixedTime.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStartPrepaidCommand.CanExecute(null)
                : vm.CanStart;
            LMiLogoutUser.IsEnabled = vm.HasMultiSelection
                ? vm.BatchStopCommand.CanExecute(null)
                : vm.CanLogout;
            LMiEnterAdminMode.IsEnabled = vm.HasMultiSelection ? vm.CanBatchEnterAdminMode : vm.CanEnterAdminMode;
            LMiAdminLogin.IsEnabled = !isAdmin && !vm.HasMultiSelection;
            LMiAddMoney.IsEnabled = vm.HasSession && !isAdmin;
            LMiAddTime.IsEnabled = vm.HasSession && !isAdmin;
            LMiAddProduct.IsEnabled = vm.HasSession && !isAdmin;
            LMiMarkReserved.IsChecked = tile.IsReserved;
            LMiMarkReserved.IsEnabled = vm.CanReservePerm && !purelyLocked && !tile.IsOutOfOrder;
            LMiOutOfOrder.IsChecked = vm.SelectedIsOOO;
            LMiOutOfOrder.IsEnabled = vm.CanOOOPerm && !purelyLocked && !tile.IsReserved;
            LMiMarkLocked.IsChecked = tile.IsLocked && !tile.IsOutOfOrder;
            LMiMarkLocked.IsEnabled = vm.CanLockPerm && !tile.IsReserved && !tile.IsOutOfOrder;
// Handled stays false, so the menu opens for the row.
return;
        }

        // Not over a row — suppress context menu
        e.Handled = true;
    }

    /// <summary>
    /// Shared click handler for both context menus; it acts on SelectedComputer, or on every
    /// selected PC when several are selected.
    /// </summary>
    private void Ctx_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DashboardViewModel vm) return;

        var selected = vm.SelectedComputer;
        // Every action needs at least one selected PC; without one the click does nothing.
        if (selected == null) return;

        // The menu item's Name drives the action, so renaming an item in XAML breaks its case
        // here.
        var tag = (sender as FrameworkElement)?.Name ?? "";
        // List items are named "LMi…"; dropping three characters and prefixing "Mi" maps
        // "LMiTurnOff" to "MiTurnOff", so both menus share the cases below.
        var action = tag.StartsWith("LMi") ? "Mi" + tag[3..] : tag;

        var svc = GetSvc();

        var hasMulti = vm.HasMultiSelection;
        // targets is every selected PC for multi-selection, otherwise a one-element list with
        // SelectedComputer, so loops below work the same for both.
        var targets = hasMulti ? vm.SelectedComputers.ToList() : (new[] { vm.SelectedComputer! }).ToList();

        switch (action)
        {
            case "MiViewDetails":
                // Opens the member window for the anchored PC through the same three-route lookup
                // used by double-click.
                OpenUserDetailsForTile(vm.SelectedComputer!);
                break;

            case "MiLogoutUser":
                // Batch stop for a multi-selection, otherwise the single-PC stop command.
                if (hasMulti) vm.BatchStopCommand.Execute(null); else vm.StopSessionCommand.Execute(null);
                break;

            case "MiAdminLogin":
            {
                // Cancelling the picker returns null and logs nobody in; otherwise the chosen
                // username is set on the view model first, since the command reads it from there.
                var picked = DarkMemberPickerBox.Show("Select member to login:", "Admin Login", vm.Members);
                if (picked is not null)
                {
                    vm.AdminLoginUsername = picked.Username;
                    vm.AdminLoginUserCommand.Execute(null);
                }
                break;
            }
            case "MiAddMoney":
            {
                // Payment methods come from the main window's view model; if that is unavailable
                // the list is empty and the toast below explains it.
                var mainVm = (System.Windows.Window.GetWindow(this) as System.Windows.FrameworkElement)?.DataContext as MainViewModel;
                var methods = mainVm?.MembersVM.TopUpPaymentMethods?.ToList() ?? new List<PaymentMethod>();
                // No methods means the flow stops before any prompt is shown.
                if (methods.Count == 0) { AdminToast.Show("No payment methods available.", true); break; }
                // Methods are listed 1-based, for example "1. Cash\n2. Card" for two methods.
                var labels = string.Join("\n", methods.Select((p, i) => $"{i + 1}. {p.DisplayLabel}"));
                // Non-numeric input, cancel, or a number outside 1..Count stops the flow; with two
                // methods, "3" and "0" are both rejected.
                if (!int.TryParse(DarkInputBox.Show($"Select payment method number:\n{labels}", "Add Money", "1"), out var methodIdx) || methodIdx < 1 || methodIdx > methods.Count)
                    break;
                // Converts the 1-based answer to a list index: "2" selects methods[1].
                var selectedMethod = methods[methodIdx - 1];

                // The prompt shows the service's currency code, or "IRT" when there is no service
                // or code.
                var currSuffix = svc?.CurrentCurrencyCode ?? "IRT";
                if (!decimal.TryParse(DarkInputBox.Show(
                        $"Amount to add to member's balance ({currSuffix}):",
                        "Add Balance", "10000"), out var amount) || amount <= 0)
                    break;
                // The member is found by full name or username equal to the tile's member name,
                // without the ActiveMemberId and guest passes of FindMemberForTile.
                var linked = vm.Members.FirstOrDefault(x =>
                    x.FullName == vm.SelectedComputer!.MemberName ||
                    x.Username == vm.SelectedComputer!.MemberName);
                // The balance request is not awaited, so the handler returns right away; with no
                // service nothing is sent.
                if (linked != null)
                    svc?.AddBalanceAsync(linked.Id, amount, selectedMethod.Id);
                else
                    AdminToast.Show("No linked member found. Use Members tab to add balance.");
                break;
            }
            // The mapping above turns every "LMi" name into "Mi", so both menus reach this case as
            // "MiAddTime", and it defers to the main window's own add-time handler.
            case "LMiAddTime":
            case "MiAddTime":
                (System.Windows.Window.GetWindow(this) as MainWindow)?.Tb_AddTime_Click(sender, e);
                break;

            case "MiAddProduct":
                OnAddProductClick(sender, e);
                break;

            // Batch postpaid start for a multi-selection, otherwise the single-PC start.
            case "MiPostpaid":
                if (hasMulti) vm.BatchStartPostpaidCommand.Execute(null); else vm.StartPostpaidCommand.Execute(null);
                break;

            case "MiPostpaidUser":
            {
                var picked = DarkMemberPickerBox.Show("Select member for Postpaid session:", "Postpaid Login", vm.Members);
                if (picked is not null) vm.StartPostpaidForUserCommand.Execute(picked.Username);
                break;
            }
            case "Mi30Min":
                // The fixed-time items pass minutes to the batch method: 30, 60 and 120; single-PC
                // starts use their own commands.
                if (hasMulti) vm.StartFixedTimeBatchAsync(30); else vm.Start30MinCommand.Execute(null);
                break;

            case "Mi1Hour":
                if (hasMulti) vm.StartFixedTimeBatchAsync(60); else vm.Start1HourCommand.Execute(null);
                break;

            case "Mi2Hour":
                if (hasMulti) vm.StartFixedTimeBatchAsync(120); else vm.Start2HourCommand.Execute(null);
                break;

            case "MiAddBooking":
                // The booking dialog is started without awaiting, with every target PC
                // preselected.
                _ = OpenAddBookingDialogAsync(targets);
                break;

            case "MiMove":
            {
                // Only free connected PCs can receive a moved session; with none, a toast explains
                // and nothing opens.
                var free = vm.FreeComputers.ToList();
                if (free.Count == 0)
                {
                    AdminToast.Show("No free connected devices are available.", true);
                    break;
                }
                // A cancelled picker returns null and no move happens; otherwise the target is set
                // on the view model before the move command runs.
                var picked = MoveTargetPicker.Show(free);
                if (picked is null) break;
                vm.MoveTargetComputer = picked;
                vm.MoveSessionCommand.Execute(null);
                break;
            }
            case "MiTurnOn":
                // Turn-on is sent as one batch "Wol" command to the service listing every target
                // number, and does not call WakeOnLan in this class.
                svc?.BatchComputerCommandAsync(targets.Select(t => t.Number).ToList(), "Wol");
                break;

            case "MiTurnOff":
                // Batch shutdown and restart ask for confirmation with the PC count; single-PC
                // power goes through the view model's commands.
                if (hasMulti)
                {
                    if (DarkMessageBox.Show($"Shut down {targets.Count} selected PCs?", "Confirm",
                            MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                        svc?.BatchComputerCommandAsync(targets.Select(t => t.Number).ToList(), "Shutdown");
                }
                else
                    vm.TurnOffCommand.Execute(null);
                break;

            case "MiRestart":
                if (hasMulti)
                {
                    if (DarkMessageBox.Show($"Restart {targets.Count} selected PCs?", "Confirm",
                            MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                        svc?.BatchComputerCommandAsync(targets.Select(t => t.Number).ToList(), "Restart");
                }
                else
                    vm.RestartCommand.Execute(null);
                break;

            // With a multi-selection the batch command runs; for a single PC the item toggles
            // between reserve and unreserve.
            case "MiMarkReserved":
                if (hasMulti) vm.BatchReserveCommand.Execute(null);
                else if (vm.SelectedComputer!.IsReserved) vm.UnreserveCommand.Execute(null);
                else vm.ReserveCommand.Execute(null);
                break;

            case "MiOutOfOrder":
                // Single-PC out of order toggles using SelectedIsOOO, the same value shown as the
                // menu check mark.
                if (hasMulti) vm.BatchMarkOutOfOrderCommand.Execute(null);
                else if (vm.SelectedIsOOO) vm.UnmarkOutOfOrderCommand.Execute(null);
                else vm.MarkOutOfOrderCommand.Execute(null);
                break;

            case "MiMarkLocked":
            case "LMiMarkLocked":
                // Unlock applies only to a plain lock; an out-of-order PC that is also locked gets
                // LockCommand.
                if (hasMulti) vm.BatchLockCommand.Execute(null);
                else if (vm.SelectedComputer!.IsLocked && !vm.SelectedComputer.IsOutOfOrder) vm.UnlockCommand.Execute(null);
                else vm.LockCommand.Execute(null);
                break;

            case "MiSecOn":
                // Security on and off are sent per target, one command each, without awaiting.
                foreach (var t in targets) svc?.SendCommandAsync(t.Number, "SEC_ON");
                break;

            case "MiSecOff":
                foreach (var t in targets) svc?.SendCommandAsync(t.Number, "SEC_OFF");
                break;

            case "MiExplore":
            {
                // Opens the PC's network shares in Explorer using the UNC path \\<ip>; with no IP
                // known, a toast is shown instead.
                var ip = selected.GetComputer().IpAddress;
                if (!string.IsNullOrWhiteSpace(ip))
                    System.Diagnostics.Process.Start("explorer.exe", $@"\\{ip}");
                else
                    AdminToast.Show("No IP address known for this PC.", true);
                break;
            }
            case "MiScreenshot":
                {
                    // More than one target goes to a single multi-screenshot window; one target
                    // sends SCREENSHOT and its image arrives through OnScreenshotReceived.
                    if (targets.Count > 1)
                    {
                        // Multi-select: route through the multi-screenshot window instead of firing
                        // N individual SCREENSHOT commands.
                        if (!targets.Any(t => t.HasClient))
                        {
                            AdminToast.Show("None of the selected devices run a client.", true);
                            break;
                        }

                        // Only one multi-screenshot window is allowed; if one is open it is
                        // brought forward and the new selection is not used.
                        var existing = System.Windows.Application.Current.Windows
                            .OfType<MultiScreenshotWindow>().FirstOrDefault();
                        if (existing is not null) { existing.Activate(); break; }

                        // Created with all targets, including non-client PCs, as long as at least
                        // one has a client.
                        var msw = new MultiScreenshotWindow(svc, targets);
                        msw.Show();
                    }
                    else
                    {
                        // The image comes back through ScreenshotReceived, and
                        // OnScreenshotReceived offers it for saving.
                        foreach (var t in targets) svc?.SendCommandAsync(t.Number, "SCREENSHOT");
                    }
                    break;
                }

            case "MiVerify":
            {
                // Only PCs with a client are passed to the install check window; it is opened even
                // if this list is empty.
                var clientTargets = targets.Where(c => c.HasClient).ToList();
                var win = new InstallCheckWindow(svc, clientTargets)
                {
                    Owner = System.Windows.Window.GetWindow(this),
                };
                win.Show();
                break;
            }

            case "MiTaskMgr":
            {
                // Task manager always targets the anchored PC, even with a multi-selection.
                var pcNum = vm.SelectedComputer!.Number;
                // Any existing process window is closed first, so replies for an old PC cannot
                // land in a window the admin no longer expects.
                CloseAllProcessWindows();
                var win = new ProcessListWindow(pcNum, new List<string> { "Requesting…" }, svc, true);
                _processWindow = win;
                // Clears the field when this window closes, so _processWindow never refers to a
                // closed window.
                win.Closed += (_, _) => _processWindow = null;
                win.Show();
                // The window is shown before TASKLIST is sent, so OnProcessListReceived can find
                // it by number when the reply arrives; until then it shows "Requesting…".
                svc?.SendCommandAsync(pcNum, "TASKLIST");
                break;
            }

            case "MiLaunchApp":
            {
                // Load the app catalog on first use.
                if (vm.Apps.Count == 0) _ = vm.Cache.Apps.GetAsync();
                // The dialog receives vm.Apps as it is at this moment; targets are captured when
                // the menu is clicked and used later by LaunchRequested.
                var dlg = new LaunchProgramDialog(vm.Apps) { Owner = System.Windows.Window.GetWindow(this) };
                // Runs each time the dialog asks to launch; a catalog app takes priority over a
                // one-off path.
                dlg.LaunchRequested += () =>
                {
                    // Either a catalog app id (LAUNCHAPP::<id>) or a one-off path with an
                    // optional working directory and parameters.
                    string? cmd;
                    var appId = dlg.SelectedAppId;
                    // A catalog choice sends "LAUNCHAPP::<id>" to every target, so the client
                    // resolves the app by id.
                    if (appId is int a)
                    {
                        foreach (var t in targets)
                            svc?.SendCommandAsync(t.Number, $"LAUNCHAPP::{a}");
                    }
                    else if (dlg.SelectedPath is string oneShot)
                    {
                        // One-off paths send optional parts only when non-blank, e.g.
                        // "LAUNCH::game.exe|WORKDIR|C:\Games|PARAMS|-full".
                        cmd = "LAUNCH::" + oneShot;
                        if (!string.IsNullOrWhiteSpace(dlg.SelectedWorkingDir))
                            cmd += "|WORKDIR|" + dlg.SelectedWorkingDir;
                        if (!string.IsNullOrWhiteSpace(dlg.SelectedParams))
                            cmd += "|PARAMS|" + dlg.SelectedParams;
                        foreach (var t in targets) svc?.SendCommandAsync(t.Number, cmd);
                    }
                    else return;
                    // The toast names the PC for a single target and the count for several; it is
                    // skipped when neither an app nor a path was chosen.
                    AdminToast.Show(targets.Count == 1
                        ? $"Launch sent to PC {targets[0].Number}."
                        : $"Launch sent to {targets.Count} PCs.");
                };
                dlg.ShowDialog();
                break;
            }
            case "MiFileTransfer":
            case "LMiFileTransfer":
            {
                // File transfer needs both the service and an anchored PC; it always targets that
                // single PC.
                if (svc is null || vm.SelectedComputer is null) break;
                var pcNum = vm.SelectedComputer.Number;
                // One file-transfer window per PC number; clicking again for the same PC activates
                // the open window.
                var existing = System.Windows.Application.Current.Windows
                    .OfType<FileTransferWindow>().FirstOrDefault(w => w.PcNumber == pcNum);
                if (existing is not null) { existing.Activate(); break; }
                // A missing IP is passed as an empty string rather than null.
                var win = new FileTransferWindow(svc, pcNum, vm.SelectedComputer.IpAddress ?? "")
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                win.Show();
                break;
            }

            case "MiForceUpdate":
                // Force update is sent only to targets without an active session; busy PCs in a
                // multi-selection are skipped.
                foreach (var t in targets)
                    if (!t.IsInUse) svc?.SendCommandAsync(t.Number, "FORCE_UPDATE");
                break;

            case "MiRemoteDesktop":
            case "LMiRemoteDesktop":
            {
                if (svc is null || vm.SelectedComputer is null) break;
                // A new remote desktop window is opened on each click, for the anchored PC only.
                var win = new RemoteDesktopWindow(
                    svc,
                    vm.SelectedComputer.Number,
                    vm.SelectedComputer.IpAddress ?? "")
                {
                    Owner = System.Windows.Window.GetWindow(this)
                };
                win.Show();
                break;
            }

            case "MiEnterAdminMode":
                if (hasMulti) vm.BatchEnterAdminModeCommand.Execute(null);
                else vm.EnterAdminModeCommand.Execute(null);
                break;

            case "MiCloseClient":
                // The confirmation names the count for a multi-selection or the zero-padded PC
                // number for one PC; No cancels everything.
                if (DarkMessageBox.Show(
                        hasMulti
                            ? $"Close the Rennetor client on {targets.Count} selected PCs?"
                            : $"Close the Rennetor client on PC-{vm.SelectedComputer!.Number:D2}?",
                        "Close Client", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    foreach (var t in targets)
                    {
                        // Each PC is marked in the view model before its CLOSE command is sent.
                        vm.MarkSafeShutdown(t.Number);
                        svc?.SendCommandAsync(t.Number, "CLOSE");
                    }
                }
                break;

            case "MiSendMsg":
            {
                // A blank or cancelled input sends nothing; otherwise the text is placed on the
                // view model property that the chosen command reads.
                var txt = DarkInputBox.Show("Message to send:", "Send Message");
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    // Batch and single paths use separate text properties, so the text typed here
                    // does not overwrite the other box's draft.
                    if (hasMulti) { vm.BatchMessageText = txt; vm.BatchSendMessageCommand.Execute(null); }
                    else          { vm.MessageText      = txt; vm.SendMessageCommand.Execute(null); }
                }
                break;
            }
            case "MiSendWarning":
            {
                var txt = DarkInputBox.Show("Warning to send:", "Send Warning");
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    if (hasMulti) { vm.BatchWarningText = txt; vm.BatchSendWarningCommand.Execute(null); }
                    else          { vm.WarningText      = txt; vm.SendWarningCommand.Execute(null); }
                }
                break;
            }
        }
    }

    /// <summary>
    /// Opens the booking editor with the target PCs ticked and saves a confirmed booking through
    /// the admin service.
    /// </summary>
    private async System.Threading.Tasks.Task OpenAddBookingDialogAsync(List<ComputerTileViewModel> targets)
    {
        var mainWin = Window.GetWindow(this);
        if (mainWin?.DataContext is not MainViewModel mainVm) return;

        // Lazy-load the PC list if it's never been populated — without this, the dialog's PC
        // checklist would be empty when admin right-clicks a tile to add a booking.
        if (mainVm.BookingsVM.PcBookingSelections.Count == 0)
            await mainVm.CacheSvc.Computers.GetAsync();

        // Numbers of every target PC, so a multi-selection books all of them at once.
        var preselected = targets.Select(t => t.Number).ToList();
        var dlg = new BookingEditWindow(
            booking: null,
            computers: mainVm.BookingsVM.PcBookingSelections,
            preselectNumbers: preselected,
            members: mainVm.BookingsVM.Members)
        {
            Owner = Window.GetWindow(this),
        };

        // A booking is added only when the dialog returns true and produced a result; cancel or
        // close leaves nothing to save.
        if (dlg.ShowDialog() == true && dlg.Result is not null)
            await mainVm.AdminSvc.AddBookingAsync(dlg.Result);
    }

    // ----- Volume slider -----

    private void VolumeSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Visual feedback only — the actual command is sent on MouseUp, otherwise we'd spam
        // the wire while the admin drags the thumb.
    }

    /// <summary>
    /// Sends the slider value to the anchored PC once the mouse is released.
    /// </summary>
    private void VolumeSlider_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Slider slider) return;
        if (DataContext is not DashboardViewModel vm || vm.SelectedComputer is null) return;
        var svc = GetSvc();
        // The value is truncated, not rounded: 37.8 sends "VOLUME::37".
        svc?.SendCommandAsync(vm.SelectedComputer.Number,
            $"VOLUME::{(int)slider.Value}");
    }

    // Batch volume slider — on MouseUp, hand the value to the VM's batch volume command for
    // the selected PCs.
    private void BatchVolumeSlider_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Batch volume goes through the view model's command rather than sending commands
        // directly, so the command decides which PCs receive it.
        if (sender is not System.Windows.Controls.Slider slider) return;
        if (DataContext is not DashboardViewModel vm) return;
        // The batch volume property is a string, so the truncated integer is formatted before the
        // command reads it.
        vm.BatchVolume = ((int)slider.Value).ToString();
        // CanExecute is checked first, so a release with no valid targets does nothing.
        if (vm.BatchSetVolumeCommand.CanExecute(null)) vm.BatchSetVolumeCommand.Execute(null);
    }

    // ----- Voice announce mode -----

    private void VoiceToggle_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is not awaited; the click returns right away.
        if (DataContext is DashboardViewModel vm) vm.ToggleVoiceAsync();
    }

    private void VoiceMode_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.ToggleVoiceMode();
    }

    /// <summary>
    /// Push-to-talk is on while the button is held and turned off by TalkButton_Up on release.
    /// </summary>
    private void TalkButton_Down(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.SetVoicePtt(true);
    }

    private void TalkButton_Up(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.SetVoicePtt(false);
    }

    /// <summary>
    /// Reads the same private _svc field as the instance GetSvc, but from a view model passed in
    /// instead of the current DataContext.
    /// </summary>
    private static Services.AdminService? GetSvc(DashboardViewModel vm) =>
        typeof(DashboardViewModel).GetField("_svc",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.GetValue(vm) as Services.AdminService;

    /// <summary>
    /// Adding a product needs an active session on the anchored PC; a tile without a SessionId does
    /// nothing.
    /// </summary>
    private void OnAddProductClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not DashboardViewModel vm) return;
        var tile = vm.SelectedComputer;
        if (tile?.SessionId is null) return;

        var svc = GetSvc();
        if (svc is null) return;

        // The window is modeless and owned by the dashboard's window, and receives the session id
        // and tile name.
        new AddSessionProductWindow(svc, tile.SessionId.Value, tile.Name, null, null, 0, 0, 0, vm.Cache)
        {
            Owner = System.Windows.Window.GetWindow(this)
        }.Show();
    }

    // Numeric-only guard for the player count TextBox — rejects any typing that isn't a digit
    // so "2a" can never be entered.
    private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Handled stops the text from reaching the TextBox, so input with any non-digit character
        // is dropped as a whole.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// These buttons only step the count by one; any limits belong to the view model's property
    /// setter.
    /// </summary>
    private void PlayerCountDecrement_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.SelectedPlayerCount--;
    }

    private void PlayerCountIncrement_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.SelectedPlayerCount++;
    }

    /// <summary>
    /// Same step-by-one buttons for the batch player count.
    /// </summary>
    private void BatchPlayerCountDecrement_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.BatchPlayerCount--;
    }

    private void BatchPlayerCountIncrement_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm) vm.BatchPlayerCount++;
    }
}
