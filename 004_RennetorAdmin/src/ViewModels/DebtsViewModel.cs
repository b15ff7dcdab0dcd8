/*
 * Keeps the admin dashboard's list of members who owe for a pending logout in step with the
 * service. Member list, update, add and delete pushes, plus the dismissed-debtor id list, each
 * update a member cache keyed by id on the UI thread. Each of them then calls RebuildDebtors,
 * which recomputes the bound Debtors collection and its totals. Refresh reads members from the
 * cache service and then asks the service for dismissed ids, whose reply comes back through the
 * same event path. The transfer, time-credit and resume actions hand straight off to the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

/// <summary>Display model for a labelled chip showing a count.</summary>
public sealed class DeviceChip
{
    public string Label      { get; }
    public int    Count      { get; }
    public string Background { get; }
    public string Foreground { get; }
    /// <summary>
    /// Label and count are joined by two spaces, so label "Idle" with count 3 displays as "Idle
    /// 3".
    /// </summary>
    public string Display    => $"{Label}  {Count}";

    public DeviceChip(string label, int count, string bg, string fg)
    {
        Label = label; Count = count; Background = bg; Foreground = fg;
    }
}

public class DebtsViewModel : BaseViewModel
{
    private readonly AdminService      _svc;
    private readonly AdminCacheService _cache;

    // All members cached so we can detect pending debtors from unsolicited AddMember pushes
    private readonly Dictionary<int, Member> _allMembers = new();
    /// <summary>
    /// Ids of dismissed debtors; a member listed here stays out of Debtors even while still owing.
    /// Each dismissed-list push replaces the whole set.
    /// </summary>
    private readonly HashSet<int>            _dismissedIds = new();

    public ObservableCollection<Member> Debtors { get; } = new();

    /// <summary>
    /// All members currently loaded in the admin dashboard.
    /// </summary>
    public System.Collections.Generic.IEnumerable<Member> AllMembers => _allMembers.Values;

    /// <summary>
    /// Currency code of the current service connection.
    /// </summary>
    public string CurrentCurrencyCode => _svc.CurrentCurrencyCode;

    /// <summary>
    /// Gates the Transfer Debt action on the transfer-debt permission of the current employee.
    /// </summary>
    public bool CanTransferDebt
    {
        get
        {
            var e = _svc.CurrentEmployee;
            // Full-access employees pass without their permission list being checked.
            return e == null || e.IsFullAccess || PermissionKey.Has(e.Permissions, "admin:transferdebt");
        }
    }

    /// <summary>
    /// Sums only the visible debtors, so dismissed members don't count. There is no backing field,
    /// so RebuildDebtors raises the change itself.
    /// </summary>
    public decimal TotalDebt     => Debtors.Sum(m => m.Outstanding);
    public bool    HasDebtors    => Debtors.Count > 0;

    public AsyncRelayCommand RefreshCommand   { get; }
    public AsyncRelayCommand DismissCommand   { get; }

    public DebtsViewModel(AdminService svc, AdminCacheService cache)
    {
        _svc   = svc;
        _cache = cache;

        _svc.MemberListReceived      += OnMembers;
        _svc.MemberUpdated           += OnMemberUpdated;
        // A newly added member takes the same add-or-replace path as an update, because the id
        // indexer inserts when the key is new.
        _svc.MemberAddedFull         += OnMemberUpdated;
        _svc.MemberDeleted           += OnMemberDeleted;
        _svc.DismissedDebtorListReceived += OnDismissedList;
        _svc.SuccessMessage          += msg => ShowStatus(msg);
        _svc.ErrorMessage            += msg => ShowStatus(msg, true);

        RefreshCommand = new AsyncRelayCommand(async _ =>
        {
            // Members come from the cache service rather than a fresh request. The dismissed ids
            // arrive later as a separate reply through OnDismissedList, which rebuilds the list
            // again.
            OnMembers(await _cache.Members.GetAsync());
            await _svc.GetDismissedDebtorsAsync();
        });

        DismissCommand = new AsyncRelayCommand(async p =>
        {
            // Any parameter that is not a Member is ignored, and the local lists are not touched
            // here.
            if (p is Member m) await _svc.DismissDebtorAsync(m.Id);
        });
    }

    /// <summary>
    /// Moves a guest's debt onto the balance of the member with the given username.
    /// </summary>
    public Task TransferGuestDebtAsync(int guestMemberId, string destUsername)
        => _svc.TransferGuestDebtToMemberAsync(guestMemberId, destUsername);

    /// <summary>
    /// Resolves the pending time credit of a session.
    /// </summary>
    public Task ResolveTimeCreditAsync(int sessionId)
        => _svc.ResolveTimeCreditAsync(sessionId);

    /// <summary>
    /// Resumes a session on the target computer.
    /// </summary>
    public Task ContinueSessionAsync(int sessionId, int targetComputerNumber)
        => _svc.ResumeSessionAsync(sessionId, targetComputerNumber);

    private void OnMembers(List<Member> list)
    {
        // Service events may arrive off the UI thread, so the work is marshalled to the dispatcher
        // before the bound collection is touched. With no current Application the update is
        // skipped.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            _allMembers.Clear();
            foreach (var m in list) _allMembers[m.Id] = m;
            RebuildDebtors();
        });
    }

    private void OnMemberUpdated(Member updated)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            _allMembers[updated.Id] = updated;
            RebuildDebtors();
        });
    }

    private void OnMemberDeleted(int memberId)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            _allMembers.Remove(memberId);
            RebuildDebtors();
        });
    }

    private void OnDismissedList(List<int> ids)
    {
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            _dismissedIds.Clear();
            foreach (var id in ids) _dismissedIds.Add(id);
            RebuildDebtors();
        });
    }

    private void RebuildDebtors()
    {
        // Keeps members who have a pending logout, are not dismissed and have a recorded login,
        // oldest logout first. A missing logout time maps to DateTime.MinValue and so sorts ahead
        // of all others.
        var list = _allMembers.Values
            .Where(m => m.HasPendingLogout && !_dismissedIds.Contains(m.Id) && m.LastLogin.HasValue)
            .OrderBy(m => m.LastLogoutTime ?? DateTime.MinValue)
            .ToList();

        // The bound collection is refilled from scratch on every push, so its order always matches
        // the query above.
        Debtors.Clear();
        foreach (var m in list) Debtors.Add(m);

        OnPropertyChanged(nameof(TotalDebt));
        OnPropertyChanged(nameof(HasDebtors));
    }

    private void ShowStatus(string msg, bool err = false)
        => AdminToast.Show(msg, err);
}
