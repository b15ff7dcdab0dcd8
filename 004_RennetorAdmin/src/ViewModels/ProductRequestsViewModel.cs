using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

/// <summary>
/// The requests page: kiosk product orders (accept with a payment method, or decline), offer gift
/// requests (approve / reject), game wishes (dismiss) and kiosk booking requests (approve /
/// decline). Each list follows its service events; the server pushes the product orders on
/// connect, and the other lists are fetched when that push arrives.
/// </summary>
public class ProductRequestsViewModel : BaseViewModel
{
    private readonly AdminService      _svc;
    private readonly AdminCacheService _cache;
    private bool _listsLoaded;

    public ObservableCollection<ProductRequest>           Requests        { get; } = new();
    public ObservableCollection<ProductRequest>           SelectedRequests { get; } = new();
    public ObservableCollection<GiftRequest>              GiftRequests    { get; } = new();
    public ObservableCollection<GameWishInfo>             GameWishes      { get; } = new();
    public ObservableCollection<ClientBookingRequestInfo> BookingRequests { get; } = new();
    public ObservableCollection<PaymentMethod>            PaymentMethods  { get; } = new();
    public ObservableCollection<Member>                   Members         { get; } = new();

    private ProductRequest? _selectedRequest;
    public ProductRequest? SelectedRequest
    {
        get => _selectedRequest;
        set => Set(ref _selectedRequest, value);
    }

    private GiftRequest? _selectedGiftRequest;
    public GiftRequest? SelectedGiftRequest
    {
        get => _selectedGiftRequest;
        set { Set(ref _selectedGiftRequest, value); NotifySelectionChanged(); }
    }

    private GameWishInfo? _selectedGameWish;
    public GameWishInfo? SelectedGameWish
    {
        get => _selectedGameWish;
        set { Set(ref _selectedGameWish, value); NotifySelectionChanged(); }
    }

    private ClientBookingRequestInfo? _selectedBookingRequest;
    public ClientBookingRequestInfo? SelectedBookingRequest
    {
        get => _selectedBookingRequest;
        set { Set(ref _selectedBookingRequest, value); NotifySelectionChanged(); }
    }

    public AsyncRelayCommand DeclineCommand         { get; }
    public AsyncRelayCommand ApproveGiftCommand     { get; }
    public AsyncRelayCommand RejectGiftCommand      { get; }
    public AsyncRelayCommand DismissGameWishCommand { get; }
    public AsyncRelayCommand ApproveBookingCommand  { get; }
    public AsyncRelayCommand DeclineBookingCommand  { get; }

    public ProductRequestsViewModel(AdminService svc, AdminCacheService cache)
    {
        _svc   = svc;
        _cache = cache;

        _svc.ProductRequestListReceived += OnRequestList;
        _svc.ProductRequestArrived      += r => OnUi(() => { if (Requests.All(x => x.Id != r.Id)) Requests.Add(r); });
        _svc.GiftRequestListReceived    += list => OnUi(() => Refill(GiftRequests, list));
        _svc.GiftRequestNotify          += g => OnUi(() => { if (GiftRequests.All(x => x.Id != g.Id)) GiftRequests.Add(g); });
        _svc.GameWishListReceived       += list => OnUi(() => Refill(GameWishes, list));
        _svc.GameWishReceived           += w => OnUi(() => { if (GameWishes.All(x => x.Id != w.Id)) GameWishes.Add(w); });
        _svc.ClientBookingRequestListReceived += list => OnUi(() => Refill(BookingRequests, list));
        _svc.ClientBookingRequestReceived     += b => OnUi(() => { if (BookingRequests.All(x => x.Id != b.Id)) BookingRequests.Add(b); });
        _svc.PaymentMethodListReceived  += list => OnUi(() => Refill(PaymentMethods, list.Where(p => p.IsActive)));
        _svc.MemberListReceived         += list => OnUi(() => Refill(Members, list));
        _svc.MemberUpdated              += OnMemberUpdated;
        _svc.Disconnected               += () => _listsLoaded = false;

        DeclineCommand = new AsyncRelayCommand(async _ =>
        {
            foreach (var r in Chosen())
            {
                await _svc.DeclineProductRequestAsync(r.Id);
                Requests.Remove(r);
            }
            ClearRequestSelection();
        }, _ => SelectedRequest != null || SelectedRequests.Count > 0);

        ApproveGiftCommand = new AsyncRelayCommand(async _ =>
        {
            if (SelectedGiftRequest is { } g) await _svc.ApproveGiftRequestAsync(g.Id);
        }, _ => SelectedGiftRequest != null);

        RejectGiftCommand = new AsyncRelayCommand(async _ =>
        {
            if (SelectedGiftRequest is not { } g) return;
            var reason = DarkInputBox.Show("Reason for rejecting this gift:", "Reject Gift", "", true);
            // The box returns "" when cancelled, which cancels the rejection.
            if (string.IsNullOrWhiteSpace(reason)) return;
            await _svc.RejectGiftRequestAsync(g.Id, reason);
        }, _ => SelectedGiftRequest != null);

        DismissGameWishCommand = new AsyncRelayCommand(async _ =>
        {
            if (SelectedGameWish is not { } w) return;
            await _svc.DismissGameWishAsync(w.Id);
            GameWishes.Remove(w);
        }, _ => SelectedGameWish != null);

        ApproveBookingCommand = new AsyncRelayCommand(_ => DecideBookingAsync(true), _ => SelectedBookingRequest != null);
        DeclineBookingCommand = new AsyncRelayCommand(_ => DecideBookingAsync(false), _ => SelectedBookingRequest != null);
    }

    /// <summary>Accepts the selected product orders with the chosen method (0 = pay later).</summary>
    public async Task AcceptWithPaymentAsync(int paymentMethodId)
    {
        foreach (var r in Chosen())
        {
            await _svc.AcceptProductRequestAsync(r.Id, paymentMethodId);
            Requests.Remove(r);
        }
        ClearRequestSelection();
    }

    /// <summary>Accepts every pending product order with the chosen method (0 = pay later).</summary>
    public async Task AcceptAllWithPaymentAsync(int paymentMethodId)
    {
        foreach (var r in Requests.ToList())
        {
            await _svc.AcceptProductRequestAsync(r.Id, paymentMethodId);
            Requests.Remove(r);
        }
        ClearRequestSelection();
    }

    /// <summary>Re-evaluates the buttons after the view changed a selection.</summary>
    public void NotifySelectionChanged()
    {
        DeclineCommand?.RaiseCanExecuteChanged();
        ApproveGiftCommand?.RaiseCanExecuteChanged();
        RejectGiftCommand?.RaiseCanExecuteChanged();
        DismissGameWishCommand?.RaiseCanExecuteChanged();
        ApproveBookingCommand?.RaiseCanExecuteChanged();
        DeclineBookingCommand?.RaiseCanExecuteChanged();
    }

    private async Task DecideBookingAsync(bool approved)
    {
        if (SelectedBookingRequest is not { } b) return;
        await _svc.SendClientBookingDecisionAsync(b.Id, approved);
        BookingRequests.Remove(b);
    }

    // The multi-selection wins; with none, the single selected order is used.
    private List<ProductRequest> Chosen()
        => SelectedRequests.Count > 0 ? SelectedRequests.ToList()
         : SelectedRequest != null ? new List<ProductRequest> { SelectedRequest }
         : new List<ProductRequest>();

    private void ClearRequestSelection()
    {
        SelectedRequests.Clear();
        SelectedRequest = null;
        NotifySelectionChanged();
    }

    private void OnRequestList(List<ProductRequest> list)
    {
        OnUi(() => Refill(Requests, list));

        if (_listsLoaded) return;
        _listsLoaded = true;
        _ = LoadListsAsync();
    }

    private async Task LoadListsAsync()
    {
        await _svc.GetGiftRequestsAsync();
        await _svc.GetGameWishesAsync();
        await _svc.GetClientBookingRequestsAsync();
        try { var p = await _cache.PaymentMethods.GetAsync(); OnUi(() => Refill(PaymentMethods, p.Where(m => m.IsActive))); } catch (TimeoutException) { }
        try { var m = await _cache.Members.GetAsync();        OnUi(() => Refill(Members, m)); }                            catch (TimeoutException) { }
    }

    private void OnMemberUpdated(Member m)
    {
        OnUi(() =>
        {
            var i = Members.ToList().FindIndex(x => x.Id == m.Id);
            if (i >= 0) Members[i] = m; else Members.Add(m);
        });
    }

    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T>? items)
    {
        target.Clear();
        if (items is null) return;
        foreach (var i in items) target.Add(i);
    }

    private static void OnUi(Action a) => System.Windows.Application.Current?.Dispatcher.Invoke(a);
}
