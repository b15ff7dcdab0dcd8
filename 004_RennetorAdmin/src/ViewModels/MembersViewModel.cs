/*
 * Drives the member administration screen: it keeps a local copy of all members received from
 * AdminService or the cache, narrows it by search text, guest, balance and last-login filters,
 * sorts it by the last clicked column and shows it one 100-row page at a time. Service events
 * replace, add, update or remove members and then rebuild the filtered list through ApplyFilter,
 * which feeds RenderPage. The commands send changes for the selected member to the service and
 * then request a fresh copy of that member without waiting. Handlers that touch bound collections
 * run their work through the WPF dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

public class MembersViewModel : BaseViewModel
{
    private readonly AdminService      _svc;
    private readonly AdminCacheService _cache;

    /// <summary>
    /// Members holds every received member; FilteredMembers holds only the rows of the current
    /// page, rebuilt by RenderPage.
    /// </summary>
    public ObservableCollection<Member>      Members       { get; } = new();
    public ObservableCollection<Member>      FilteredMembers { get; } = new();
    public ObservableCollection<MemberNote>  Notes         { get; } = new();
    public ObservableCollection<UserGroup>   UserGroups    { get; } = new();
    public ObservableCollection<PaymentMethod> TopUpPaymentMethods { get; } = new();

    private bool _canViewTotalSpent = true;
    private bool _canResetPassword  = true;
    private bool _canClearNotes     = true;

    public bool CanViewTotalSpent
    {
        get => _canViewTotalSpent;
        set => Set(ref _canViewTotalSpent, value);
    }
    public bool CanResetPassword
    {
        get => _canResetPassword;
        // The reset-password command's enabled state may depend on this flag, so the command is
        // told to re-query it whenever the flag changes.
        set { Set(ref _canResetPassword, value); ResetPasswordCommand?.RaiseCanExecuteChanged(); }
    }
    public bool CanClearNotes
    {
        get => _canClearNotes;
        set => Set(ref _canClearNotes, value);
    }

    // ── Pagination ────────────────────────────────────────────────────────────
    public int PageSize { get; } = 100;

    /// <summary>
    /// The full filtered and sorted result, before paging. TotalPages, ShowingInfo and RenderPage
    /// all read it, so it must be refilled by ApplyFilter before any of them is used.
    /// </summary>
    private readonly System.Collections.Generic.List<Member> _filteredAll = new();

    private int _currentPage = 1;
    public int CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Set returns false when the value is unchanged, so the dependent notifications are
            // skipped in that case.
            if (!Set(ref _currentPage, value)) return;
            OnPropertyChanged(nameof(PageInfo));
            PrevPageCommand?.RaiseCanExecuteChanged();
            NextPageCommand?.RaiseCanExecuteChanged();
        }
    }
    public int TotalPages
    {
        get
        {
            int count = _filteredAll.Count;
            // At least one page, even when nothing matches. For example, 250 matches give
            // Ceiling(2.5) = 3 pages, and 0 matches give 1 page.
            int pages = System.Math.Max(1,
                (int)System.Math.Ceiling((double)count / PageSize));
            return pages;
        }
    }
    public string PageInfo    => $"Page {CurrentPage}/{TotalPages}";
    public string ShowingInfo
    {
        get
        {
            if (_filteredAll.Count == 0) return "No members";
            // Compares the rows on the current page with the total match count. For example, page
            // 3 of 250 matches reads "Showing 50 of 250".
            return $"Showing {FilteredMembers.Count} of {_filteredAll.Count}";
        }
    }

    // Last 3 notes for summary card display
    public System.Collections.Generic.IEnumerable<MemberNote> LastThreeNotes
        => System.Linq.Enumerable.Take(Notes, 3);
    public bool HasNotes => Notes.Count > 0;

    private PaymentMethod? _topUpPaymentMethod;
    public PaymentMethod? SelectedTopUpPaymentMethod
    {
        get => _topUpPaymentMethod;
        set => Set(ref _topUpPaymentMethod, value);
    }

    private Member? _selected;
    public Member? SelectedMember
    {
        get => _selected;
        set
        {
            // Selecting a member clears the rename box, empties the old notes at once and requests
            // up to 3 notes for the new member. It also seeds MaxDebtEdit from the member's
            // current limit. Setting null only clears the rename box.
            Set(ref _selected, value);
            OnPropertyChanged(nameof(HasSelection));
            NewUsernameEdit = "";               // reset rename field when selection changes
            if (value != null)
            {
                // Clear stale notes with old MemberId before loading new ones
                Notes.Clear();
                OnPropertyChanged(nameof(LastThreeNotes));
                OnPropertyChanged(nameof(HasNotes));
                LoadNotes(value.Id);
                MaxDebtEdit = value.MaxDebt;
            }
        }
    }

    private UserGroup? _selGroup;
    public UserGroup? SelectedNewGroup
    {
        get => _selGroup;
        set => Set(ref _selGroup, value);
    }

    public bool HasSelection => _selected != null;

    /// <summary>Quick mode: admin adds user without credentials, user self-registers at login</summary>
    private bool _quickMode = false;
    public bool QuickMode
    {
        get => _quickMode;
        // FullMode is derived from this flag, so its change is announced here as well.
        set { Set(ref _quickMode, value); OnPropertyChanged(nameof(FullMode)); }
    }

    public bool FullMode => !_quickMode;

    private string _search = "";
    public string SearchText { get => _search; set { Set(ref _search, value); ApplyFilter(); } }

    private bool _filterNegBalance;
    public bool FilterNegBalance
    {
        get => _filterNegBalance;
        set
        {
            Set(ref _filterNegBalance, value);
            // The opposite flag is written through its field rather than its setter. This avoids a
            // second ApplyFilter pass, and the bound checkbox is updated by hand instead.
            if (value) { _filterPosBalance = false; OnPropertyChanged(nameof(FilterPosBalance)); }
            ApplyFilter();
        }
    }

    private bool _filterPosBalance;
    public bool FilterPosBalance
    {
        get => _filterPosBalance;
        set
        {
            Set(ref _filterPosBalance, value);
            if (value) { _filterNegBalance = false; OnPropertyChanged(nameof(FilterNegBalance)); }
            ApplyFilter();
        }
    }

    /// <summary>Members who logged in within the last <see cref="FilterDays"/> days.</summary>
    private bool _filterLoggedIn;
    public bool FilterLoggedIn
    {
        get => _filterLoggedIn;
        set
        {
            Set(ref _filterLoggedIn, value);
            // This one clears its partner through the property setter, so the partner's own
            // ApplyFilter also runs. Because false is being set, the partner does not clear this
            // flag back.
            if (value) FilterNotLoggedIn = false;
            ApplyFilter();
        }
    }

    /// <summary>Members who haven't logged in within the last <see cref="FilterDays"/> days (or never).</summary>
    private bool _filterNotLoggedIn;
    public bool FilterNotLoggedIn
    {
        get => _filterNotLoggedIn;
        set
        {
            Set(ref _filterNotLoggedIn, value);
            if (value) FilterLoggedIn = false;
            ApplyFilter();
        }
    }

    /// <summary>Show guest members created from station reservations.</summary>
    private bool _showGuests;
    public bool ShowGuestUsers
    {
        get => _showGuests;
        set { Set(ref _showGuests, value); ApplyFilter(); }
    }

    /// <summary>Shared "last login" threshold used by both the logged-in / not-logged-in filters.</summary>
    private int _filterDays = 7;
    /// <summary>
    /// Changing the day count re-filters at once, even when neither login filter is on.
    /// </summary>
    public int FilterDays { get => _filterDays; set { Set(ref _filterDays, value); ApplyFilter(); } }

    // ── Add form fields ───────────────────────────────────────────────────────
    private string _newUser    = "";
    private string _newPass    = "";
    private string _newName    = "";
    private string _newPhone   = "";
    private string _newBalance = "0";
    private string _newNote    = "";
    /// <summary>
    /// The default top-up amount shown in the form.
    /// </summary>
    private decimal _topUp     = 5000;
    private decimal _maxDebtEdit;
    private string _newUsernameEdit = "";

    public string   NewUsername    { get => _newUser;    set => Set(ref _newUser, value); }
    public string   NewPassword    { get => _newPass;    set => Set(ref _newPass, value); }
    public string   NewFullName    { get => _newName;    set => Set(ref _newName, value); }
    public string   NewPhone       { get => _newPhone;   set => Set(ref _newPhone, value); }
    public string   NewBalance     { get => _newBalance; set => Set(ref _newBalance, value); }
    public string   NewNote        { get => _newNote;    set => Set(ref _newNote, value); }
    public decimal  TopUpAmount    { get => _topUp;      set => Set(ref _topUp, value); }
    public decimal  MaxDebtEdit    { get => _maxDebtEdit;    set => Set(ref _maxDebtEdit, value); }
    public string   NewUsernameEdit { get => _newUsernameEdit; set => Set(ref _newUsernameEdit, value); }

    // ── Commands ──────────────────────────────────────────────────────────────
    public AsyncRelayCommand LoadCommand            { get; }
    public AsyncRelayCommand AddMemberCommand       { get; }
    public AsyncRelayCommand TopUpCommand           { get; }
    public AsyncRelayCommand ToggleActiveCommand    { get; }
    public AsyncRelayCommand ToggleLockCommand      { get; }
    public AsyncRelayCommand ResetPasswordCommand   { get; }
    public AsyncRelayCommand NeedsProfileCommand    { get; }
    public AsyncRelayCommand SetGroupCommand        { get; }
    public AsyncRelayCommand AddNoteCommand         { get; }
    public AsyncRelayCommand SetMaxDebtCommand      { get; }
    public AsyncRelayCommand ChangeUsernameCommand  { get; }
    public AsyncRelayCommand DeleteMemberCommand    { get; }
    public RelayCommand      ToggleModeCommand      { get; }
    public RelayCommand      NextPageCommand        { get; }
    public RelayCommand      PrevPageCommand        { get; }

    public MembersViewModel(AdminService svc, AdminCacheService cache)
    {
        _svc   = svc;
        _cache = cache;

        _svc.MemberListReceived  += OnMembers;
        _svc.MemberNoteListReceived += OnNotes;
        _svc.UserGroupListReceived += OnGroups;
        _svc.PaymentMethodListReceived += OnPaymentMethods;
        _svc.MemberUpdated         += OnMemberUpdated;
        _svc.MemberAddedFull       += OnMemberAdded;
        _svc.MemberDeleted         += OnMemberDeleted;
        // When a session ends, the member is matched by username, ignoring case. A fresh copy of
        // that member is then requested without awaiting. Unknown names or a missing "MemberName"
        // value are ignored.
        _svc.SessionEndedNotifyReceived += jobj =>
        {
            var name = jobj["MemberName"]?.ToObject<string>();
            if (name == null) return;
            var m = Members.FirstOrDefault(x =>
                string.Equals(x.Username, name, StringComparison.OrdinalIgnoreCase));
            if (m != null)
                _ = _svc.GetMemberAsync(m.Id);
        };
        _svc.SuccessMessage += msg => ShowStatus(msg);
        _svc.ErrorMessage   += msg => ShowStatus(msg, true);

        // Loading reads the cached member list and passes it through the same OnMembers path that
        // handles a pushed list.
        LoadCommand = new AsyncRelayCommand(async _ =>
        {
            var cached = await _cache.Members.GetAsync();
            OnMembers(cached);
        });

        AddMemberCommand = new AsyncRelayCommand(async _ =>
        {
            if (string.IsNullOrWhiteSpace(NewUsername))
            { ShowStatus("Username is required.", true); return; }
            // In quick mode only a username is needed, and the password and full name may be
            // blank.
            if (!QuickMode && (string.IsNullOrWhiteSpace(NewPassword) || string.IsNullOrWhiteSpace(NewFullName)))
            { ShowStatus("Userame and Password is required!", true); return; }
            // A balance that fails to parse is not rejected. TryParse leaves bal at 0, so "abc"
            // adds the member with a zero balance.
            decimal.TryParse(NewBalance, out var bal);
            await _svc.AddMemberAsync(NewUsername, NewPassword, NewFullName, NewPhone, bal,
                                      SelectedNewGroup?.Id ?? 0, QuickMode);
            // The form is cleared once the await returns, whatever the result. The chosen group
            // and QuickMode are kept for the next entry.
            NewUsername = NewPassword = NewFullName = NewPhone = "";
            NewBalance  = "0";
        });

        TopUpCommand = new AsyncRelayCommand(async _ =>
        {
            // Amounts of zero or less are rejected before the confirmation dialog is shown.
            if (_selected == null || TopUpAmount <= 0)
            { ShowStatus("Select a user and enter an amount.", true); return; }
            if (SelectedTopUpPaymentMethod == null)
            { ShowStatus("Select a payment method.", true); return; }

            var confirm = DarkMessageBox.Show(
                $"Top up {_selected.Username} by {TopUpAmount:N0} via {SelectedTopUpPaymentMethod.Name}?",
                "Confirm Top-Up", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (confirm != MessageBoxResult.Yes) return;

            // The id is captured before awaiting so that the refresh targets the same member even
            // if the selection changes meanwhile.
            var id = _selected.Id;
            await _svc.AddBalanceAsync(id, TopUpAmount, SelectedTopUpPaymentMethod.Id);
            _ = _svc.GetMemberAsync(id);
        });

        ToggleActiveCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) return;
            var id = _selected.Id;
            // The selected Member object is flipped locally, and the whole object is sent as the
            // update. The refetch then replaces it with the service's copy.
            _selected.IsActive = !_selected.IsActive;
            await _svc.UpdateMemberAsync(_selected);
            _ = _svc.GetMemberAsync(id);
        });

        ToggleLockCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) return;
            var id     = _selected.Id;
            // The target lock state is the inverse of the current one. Only the id and the flag
            // are sent, and the local object is left untouched until the refresh.
            var locked = !_selected.IsLocked;
            await _svc.SetMemberLockedAsync(id, locked);
            _ = _svc.GetMemberAsync(id);
        });

        ResetPasswordCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) return;
            var confirm = DarkMessageBox.Show(
                $"Are you sure you want to delete '{_selected.Username}' password?",
                "Yes",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            if (confirm != MessageBoxResult.Yes) return;
            await _svc.ResetMemberPasswordAsync(_selected.Id);
        });

        NeedsProfileCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) return;

            var confirm = DarkMessageBox.Show(
                $"Request profile update from {_selected.Username}?",
                "Confirm",
                MessageBoxButton.YesNo,
                MessageBoxImage.None);

            if (confirm != MessageBoxResult.Yes)
                return;

            await _svc.SetNeedsProfileUpdateAsync(_selected.Id, true);
        });

        SetGroupCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null || _selGroup == null)
            {
                ShowStatus("Select user and usergroup.", true);
                return;
            }
            var id = _selected.Id;
            await _svc.SetMemberUserGroupAsync(id, _selGroup.Id);
            _ = _svc.GetMemberAsync(id);
        });

        AddNoteCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null || string.IsNullOrWhiteSpace(NewNote)) return;
            await _svc.AddMemberNoteAsync(new MemberNote
            {
                MemberId = _selected.Id,
                Note     = NewNote
            });
            NewNote = "";
            // After adding a note, the note list is reloaded with the same limit of 3 used when a
            // member is selected.
            _ = _svc.GetMemberNotesAsync(_selected.Id, 3);
        });

        SetMaxDebtCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) { ShowStatus("Select a member first.", true); return; }
            var id = _selected.Id;
            await _svc.SetMemberMaxDebtAsync(id, MaxDebtEdit);
            _ = _svc.GetMemberAsync(id);
        });

        ChangeUsernameCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) { ShowStatus("Select a member first.", true); return; }
            if (string.IsNullOrWhiteSpace(NewUsernameEdit))
            { ShowStatus("Enter a new username.", true); return; }

            var confirm = DarkMessageBox.Show(
                $"Change username from '{_selected.Username}' to '{NewUsernameEdit.Trim()}'?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (confirm != MessageBoxResult.Yes) return;

            var id = _selected.Id;
            await _svc.ChangeUsernameAsync(id, NewUsernameEdit.Trim());
            NewUsernameEdit = "";
            _ = _svc.GetMemberAsync(id);        // refresh detail panel
        });

        DeleteMemberCommand = new AsyncRelayCommand(async _ =>
        {
            if (_selected == null) { ShowStatus("Select a member first.", true); return; }
            var confirm = DarkMessageBox.Show(
                $"Soft-delete '{_selected.Username}'? They will no longer appear in the member list.",
                "Delete User", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            await _svc.DeleteMemberAsync(_selected.Id);
            // OnMemberDeleted will remove from the lists and clear selection.
        });

        ToggleModeCommand = new RelayCommand(_ => QuickMode = !QuickMode);

        NextPageCommand = new RelayCommand(_ =>
        {
            // The page bounds are checked again inside the action, in case the command runs
            // without its CanExecute being honoured.
            if (CurrentPage < TotalPages) { CurrentPage++; RenderPage(); }
        }, _ => CurrentPage < TotalPages);

        PrevPageCommand = new RelayCommand(_ =>
        {
            if (CurrentPage > 1) { CurrentPage--; RenderPage(); }
        }, _ => CurrentPage > 1);
    }

    /// <summary>
    /// Fire-and-forget request; the notes come back through OnNotes.
    /// </summary>
    private void LoadNotes(int memberId) => _ = _svc.GetMemberNotesAsync(memberId, 3);

    // Called when AdminService pushes an updated Member after clear-password or refresh
    private void OnMemberUpdated(Member updated)
    {
        // All handlers below marshal onto the UI thread because they change bound
        // ObservableCollections. If there is no current Application, the handler does nothing.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            for (int i = 0; i < Members.Count; i++)
            {
                if (Members[i].Id != updated.Id) continue;
                // The item is replaced in place so that its position in Members is kept.
                Members[i] = updated;
                break;
            }

            bool wasSelected = _selected?.Id == updated.Id;
            // Passing false keeps the current page, clamped to the new page count, so an update
            // does not jump the grid back to page 1.
            ApplyFilter(false);
            if (wasSelected)
            {
                // The member is taken from the current page when it is there, otherwise from the
                // pushed object. Set is called on the field so that the SelectedMember setter does
                // not reload notes or reset the edit boxes.
                var fresh = FilteredMembers.FirstOrDefault(m => m.Id == updated.Id) ?? updated;
                Set(ref _selected, fresh, nameof(SelectedMember));
                OnPropertyChanged(nameof(HasSelection));
            }
        });
    }

    /// <summary>Adds a newly-registered member to the list without replacing the full list.</summary>
    private void OnMemberAdded(Member added)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // Guard against duplicates (e.g. self-registration + admin refresh race)
            if (Members.Any(m => m.Id == added.Id)) return;
            Members.Add(added);
            ApplyFilter(false);
        });
    }

    private void OnMemberDeleted(int memberId)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var m = Members.FirstOrDefault(x => x.Id == memberId);
            if (m != null) Members.Remove(m);
            // Clearing through the property raises HasSelection and resets the rename box.
            if (_selected?.Id == memberId) SelectedMember = null;
            ApplyFilter(false);
        });
    }

    private void OnMembers(System.Collections.Generic.List<Member> list)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // The previous id is remembered because the selected object is discarded with the old
            // list.
            int? prevId = _selected?.Id;
            Members.Clear();
            foreach (var m in list) Members.Add(m);
            // A full list resets paging to page 1.
            ApplyFilter();

            // Restore selection by Id after refresh
            if (prevId != null)
                SelectedMember = FilteredMembers.FirstOrDefault(m => m.Id == prevId.Value);
        });
    }

    private void OnNotes(System.Collections.Generic.List<MemberNote> list)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            Notes.Clear();
            foreach (var n in list) Notes.Add(n);
            OnPropertyChanged(nameof(LastThreeNotes));
            OnPropertyChanged(nameof(HasNotes));
        });
    }

    private void OnGroups(System.Collections.Generic.List<UserGroup> list)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            UserGroups.Clear();
            foreach (var g in list) UserGroups.Add(g);
        });
    }

    private void OnPaymentMethods(System.Collections.Generic.List<PaymentMethod> list)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            TopUpPaymentMethods.Clear();
            // Only active methods that are not of the Balance type are offered for top-ups.
            foreach (var pm in list.Where(p => p.IsActive && p.Type != PaymentMethodType.Balance))
                TopUpPaymentMethods.Add(pm);

            // The current choice is kept only when Contains finds it in the new list, using
            // PaymentMethod's equality. Otherwise the first method is chosen, or null if the list
            // is empty.
            if (SelectedTopUpPaymentMethod == null || !TopUpPaymentMethods.Contains(SelectedTopUpPaymentMethod))
                SelectedTopUpPaymentMethod = TopUpPaymentMethods.FirstOrDefault();
        });
    }

    private void ApplyFilter(bool resetPage = true)
    {
        // The cutoff uses local time. With FilterDays = 7, a login at exactly now minus 7 days
        // counts as logged in, and anything earlier or missing counts as not logged in.
        var cutoff = DateTime.Now.AddDays(-FilterDays);
        var src = (System.Collections.Generic.IEnumerable<Member>)Members;

        // Guest members are hidden unless ShowGuestUsers is on.
        if (!ShowGuestUsers)
            src = System.Linq.Enumerable.Where(src, m => !m.IsGuest);

        // The search is a case-insensitive substring match on username, full name or phone. Blank
        // or whitespace-only text does not filter.
        if (!string.IsNullOrWhiteSpace(SearchText))
            src = System.Linq.Enumerable.Where(src, m =>
                m.Username.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                m.FullName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                m.Phone.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
        // A zero balance matches neither balance filter.
        if (FilterNegBalance) src = System.Linq.Enumerable.Where(src, m => m.Balance < 0);
        if (FilterPosBalance) src = System.Linq.Enumerable.Where(src, m => m.Balance > 0);
        if (FilterLoggedIn)   src = System.Linq.Enumerable.Where(src, m => m.LastLogin.HasValue && m.LastLogin.Value >= cutoff);
        if (FilterNotLoggedIn)src = System.Linq.Enumerable.Where(src, m => !m.LastLogin.HasValue || m.LastLogin.Value < cutoff);

        // The Where chain is deferred and only enumerates Members here, when it is copied into
        // _filteredAll.
        _filteredAll.Clear();
        _filteredAll.AddRange(src);

        // Re-apply last sort
        ApplySort();

        // The field is written directly, with the notifications raised by hand below. For example,
        // staying on page 3 when only 2 pages remain clamps the grid to page 2.
        _currentPage = resetPage ? 1 : System.Math.Min(_currentPage, TotalPages);
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageInfo));

        // RenderPage re-evaluates the page commands, which the direct field write above skipped.
        RenderPage();
    }

    private void RenderPage()
    {
        FilteredMembers.Clear();
        // For example, page 3 skips 200 rows and shows rows 201 to 300, or fewer on the last page.
        int skip = (CurrentPage - 1) * PageSize;
        foreach (var m in System.Linq.Enumerable.Take(
                     System.Linq.Enumerable.Skip(_filteredAll, skip), PageSize))
            FilteredMembers.Add(m);

        OnPropertyChanged(nameof(ShowingInfo));
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageInfo));
        NextPageCommand?.RaiseCanExecuteChanged();
        PrevPageCommand?.RaiseCanExecuteChanged();
    }

    private void ShowStatus(string msg, bool err = false)
        => AdminToast.Show(msg, err);

    /// <summary>
    /// Locks or unlocks several members in one service call. No local refresh is requested here.
    /// </summary>
    public async System.Threading.Tasks.Task SetMembersLockedAsync(
        System.Collections.Generic.IReadOnlyList<Member> members, bool locked)
    {
        await _svc.BatchSetMemberLockedAsync(System.Linq.Enumerable.Select(members, m => m.Id), locked);
    }

    // ── Column sorting ─────────────────────────────────────────────────────────
    private string? _sortMember;
    public string? SortMember => _sortMember;

    private System.ComponentModel.ListSortDirection                 _sortDirection;
    public System.ComponentModel.ListSortDirection SortDirection => _sortDirection;

    /// <summary>Called by the view when a column header is clicked.</summary>
    public void SortBy(string memberPath, System.ComponentModel.ListSortDirection direction)
    {
        _sortMember    = memberPath;
        _sortDirection = direction;
        ApplyFilter();
    }

    private void ApplySort()
    {
        // Until a column has been chosen, rows keep the order in which they appear in Members.
        if (string.IsNullOrEmpty(_sortMember)) return;

        // Keys are boxed to object, so ordering relies on the default comparer for each value's
        // runtime type. Unknown column names leave the order unchanged.
        System.Func<Member, object?>? keySelector = _sortMember switch
        {
            "Username"          => m => m.Username,
            "FullName"          => m => m.FullName,
            "Phone"             => m => m.Phone,
            "UserGroupName"     => m => m.UserGroupName,
            "TotalBalance"      => m => m.TotalBalance,
            "OutstandingDisplay"=> m => m.OutstandingDisplay,
            "TotalSpent"        => m => m.TotalSpent,
            "MaxDebt"           => m => m.MaxDebt,
            "IsActive"          => m => m.IsActive,
            "IsLocked"          => m => m.IsLocked,
            _                   => null
        };
        if (keySelector == null) return;

        // OrderBy and OrderByDescending are stable, so rows with equal keys keep their filtered
        // order.
        var sorted = _sortDirection == System.ComponentModel.ListSortDirection.Ascending
            ? _filteredAll.OrderBy(keySelector).ToList()
            : _filteredAll.OrderByDescending(keySelector).ToList();

        _filteredAll.Clear();
        _filteredAll.AddRange(sorted);
    }
}
