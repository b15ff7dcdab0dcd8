/*
 * Settles all unpaid items for one or more members in a WPF dialog. On opening it works through a
 * queue of members one at a time: it requests the member's user session and time credits from the
 * admin service and moves to the next member only after both replies arrive through service
 * events. When the queue is empty, it builds a cart for each member and shows the combined total.
 * Confirm sends one server call per cart item, updates the local member balances, shows one
 * summary toast and closes.
 */
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Rennetor.Admin.Windows;

public partial class PayMembersWindow : Window
{
    private readonly MainViewModel _mainVm;
    /// <summary>
    /// Holds a user session for each member ID. A stored null means the server replied with no
    /// session for that member.
    /// </summary>
    private readonly Dictionary<int, UserSession?> _payUserSessionsByMember = new();
    private readonly Dictionary<int, List<MemberTimeCredit>> _payTimeCreditsByMember = new();
    private readonly Dictionary<int, List<PayCartItem>> _payCartsByMember = new();
    private readonly List<Member> _payAllMembers;
    /// <summary>
    /// Drained by FetchNextPayMember. _payFetching is the member whose two replies are still
    /// awaited, or null once every member is loaded.
    /// </summary>
    private Queue<Member> _payQueue;
    private Member? _payFetching;
    /// <summary>
    /// This flag and the next are reset for each dequeued member, and both must be true before the
    /// queue advances.
    /// </summary>
    private bool _payUserSessionLoaded;
    private bool _payTimeCreditsLoaded;
    /// <summary>
    /// Set once the queue empties. It gates Confirm and checkbox-driven rebuilds.
    /// </summary>
    private bool _payAllLoaded;
    /// <summary>
    /// Set before the payment calls go out so that a second click does nothing. The window closes
    /// right after, so it is never cleared.
    /// </summary>
    private bool _payConfirmInFlight;

    public PayMembersWindow(List<Member> members, MainViewModel mainVm)
    {
        InitializeComponent();
        _mainVm = mainVm;
        _payAllMembers = members;
        _payQueue = new Queue<Member>(members);

        PayTitle.Text = members.Count == 1
            ? $"Pay {members[0].Username}"
            : $"Pay {members.Count} Members";

        // Balance methods and inactive methods are not offered here; with none left nothing
        // is selected and the id becomes 0.
        var activeMethods = mainVm.MembersVM.TopUpPaymentMethods
            .Where(p => p.IsActive && p.Type != PaymentMethodType.Balance).ToList();
        PayMethodCombo.ItemsSource = activeMethods;
        PayMethodCombo.SelectedIndex = activeMethods.Count > 0 ? 0 : -1;

        // Subscribed before FetchNextPayMember runs so that the first replies have a handler.
        mainVm.AdminSvc.UserSessionReceived += OnPayUserSessionReceived;
        mainVm.AdminSvc.TimeCreditListReceived += OnPayTimeCreditsReceived;
        mainVm.AdminSvc.GuestIdentitySwapped += OnGuestIdentitySwapped;
        Closed += (_, _) =>
        {
            mainVm.AdminSvc.UserSessionReceived -= OnPayUserSessionReceived;
            mainVm.AdminSvc.TimeCreditListReceived -= OnPayTimeCreditsReceived;
            mainVm.AdminSvc.GuestIdentitySwapped -= OnGuestIdentitySwapped;
        };
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };

        // With an empty member list this goes straight to building carts, showing a zero total and
        // the no-items hint.
        FetchNextPayMember();
    }

    private void FetchNextPayMember()
    {
        if (_payQueue.Count == 0)
        {
            _payFetching = null;
            _payAllLoaded = true;
            RebuildAllPayCarts();
            return;
        }

        _payFetching = _payQueue.Dequeue();
        _payUserSessionLoaded = false;
        _payTimeCreditsLoaded = false;

        // Neither task is awaited. Results arrive only through the UserSessionReceived and
        // TimeCreditListReceived events.
        _ = _mainVm.AdminSvc.GetUserSessionAsync(_payFetching.Id);
        _ = _mainVm.AdminSvc.GetTimeCreditsAsync(_payFetching.Id);
    }

    private void OnPayUserSessionReceived(UserSession? us)
    {
        Dispatcher.Invoke(() =>
        {
            if (_payFetching is null) return;
            // Replies for another member are ignored. A null session carries no member ID, so it
            // is taken as the current member's.
            if (us is not null && us.MemberId != _payFetching.Id) return;

            _payUserSessionsByMember[_payFetching.Id] = us;
            _payUserSessionLoaded = true;
            TryAdvancePayQueue();
        });
    }

    private void OnPayTimeCreditsReceived(List<MemberTimeCredit> credits)
    {
        Dispatcher.Invoke(() =>
        {
            if (_payFetching is null) return;
            // An empty list carries no member ID, so it is accepted as the current member's reply.
            if (credits.Count > 0 && credits[0].MemberId != _payFetching.Id) return;

            _payTimeCreditsByMember[_payFetching.Id] = credits;
            _payTimeCreditsLoaded = true;
            TryAdvancePayQueue();
        });
    }

    private void TryAdvancePayQueue()
    {
        // For example, if the session reply arrives first, the credits flag is still false and
        // this returns. The later credits reply then advances the queue.
        if (!_payUserSessionLoaded || !_payTimeCreditsLoaded) return;
        FetchNextPayMember();
    }

    private void RebuildAllPayCarts()
    {
        // The checkbox is read at build time, so toggling it after loading needs a full rebuild of
        // every cart.
        var deduct = PayChkDeductBalance.IsChecked == true;
        var currency = _mainVm.AdminSvc.CurrentCurrencyCode;

        _payCartsByMember.Clear();
        decimal total = 0;
        int unpaidCount = 0;

        foreach (var m in _payAllMembers)
        {
            // A member missing from the dictionaries is built with no session and an empty credit
            // list.
            var us = _payUserSessionsByMember.TryGetValue(m.Id, out var usVal) ? usVal : null;
            var credits = _payTimeCreditsByMember.TryGetValue(m.Id, out var credVal) ? credVal : new List<MemberTimeCredit>();

            var cart = PaymentCartBuilder.BuildCart(m, us, credits, deduct, currency);
            _payCartsByMember[m.Id] = cart;

            // The displayed total is the sum of ChargeAmount over all members' items. unpaidCount
            // counts their items.
            total += cart.Sum(i => i.ChargeAmount);
            unpaidCount += cart.Count;
        }

        PayAmountText.Text = MoneyFormatter.Format(total, currency);
        PayHintText.Text = unpaidCount == 0 ? "No unpaid items found." : "";
    }

    private void PayChkDeductBalance_Changed(object sender, RoutedEventArgs e)
    {
        // Toggles made before loading finishes are ignored. The rebuild at the end of the queue
        // reads the checkbox state at that time.
        if (_payAllLoaded) RebuildAllPayCarts();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (_payConfirmInFlight || !_payAllLoaded) return;
        if (_payAllMembers.Count == 0) return;
        if (!_mainVm.AdminSvc.IsConnected)
        {
            AdminToast.Show("Not connected to server — cannot process payment.", isError: true);
            return;
        }

        var currency = _mainVm.AdminSvc.CurrentCurrencyCode;
        // The charge is summed over every member's cart, for use in both the method check and the
        // summary toast.
        decimal chargeAmount = _payCartsByMember.Values.SelectMany(c => c).Sum(i => i.ChargeAmount);

        int methodId = (PayMethodCombo.SelectedItem as PaymentMethod)?.Id ?? 0;

        // If no member has anything to pay, an error toast is shown and the dialog closes.
        if (_payCartsByMember.Values.All(c => c.Count == 0))
        {
            AdminToast.Show("No unpaid items found.", isError: true);
            Close();
            return;
        }
        // A payment method is required only when something is charged. A cart fully covered by
        // balances can go through with method ID 0.
        if (chargeAmount > 0 && methodId <= 0)
        {
            AdminToast.Show("Select a payment method.", isError: true);
            return;
        }

        _payConfirmInFlight = true;
        // Mutes the service's success toasts while the per-item calls run, so that only the
        // summary toast below appears. It is unmuted after a delay.
        _mainVm.AdminSvc.MuteSuccessToasts = true;

        foreach (var m in _payAllMembers)
        {
            if (!_payCartsByMember.TryGetValue(m.Id, out var cart) || cart.Count == 0)
                continue;

            foreach (var item in cart)
            {
                // Each category maps to its own service call with the balance, bonus and time
                // portions worked out by the cart builder. These calls are not awaited.
                switch (item.Category)
                {
                    case "Sessions":
                        _mainVm.AdminSvc.MarkSessionPaidAsync(item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.TimeBalanceUsed, item.UnusedAmount);
                        break;
                    case "Products":
                        _mainVm.AdminSvc.MarkProductPaidAsync(m.Id, item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.DiscountUsed, item.DiscountOfferId);
                        break;
                    case "Time Credits":
                        _mainVm.AdminSvc.MarkTimeCreditPaidAsync(m.Id, item.ItemId, methodId, item.BalanceUsed, item.BonusUsed, item.TimeBalanceUsed, item.OriginalAmount);
                        break;
                    case "Offers":
                        _mainVm.AdminSvc.MarkOfferPaidAsync(item.ItemId, methodId, item.BalanceUsed);
                        break;
                    case "Negative Balance":
                        _mainVm.AdminSvc.AddBalanceAsync(m.Id, item.ChargeAmount, methodId);
                        break;
                }
            }

            decimal balanceUsed = cart.Sum(i => i.BalanceUsed);
            decimal bonusUsed = cart.Sum(i => i.BonusUsed);
            decimal timeUsed = cart.Sum(i => i.TimeBalanceUsed);
            decimal negativeCharge = cart.Where(i => i.Category == "Negative Balance").Sum(i => i.ChargeAmount);
            // Local update only. For example, with Balance -20, a Negative Balance item charging
            // 20 and no balance used, the result is -20 - 0 + 20 = 0. With Balance 50 and 30
            // balance used, the result is 20.
            m.Balance = m.Balance - balanceUsed + negativeCharge;
            m.BonusBalance -= bonusUsed;
            m.TimeBalance -= timeUsed;

            // A guest is settled on the server; locally its balances are cleared.
            if (m.IsGuest)
            {
                // For a guest, the subtraction above is overridden: both money and time balances
                // end at zero locally.
                _mainVm.AdminSvc.SettleGuestOnPayAllAsync(m.Id);
                m.Balance = 0m;
                m.TimeBalance = 0m;
            }

            // Requests the member's current data from the server to replace the local estimate.
            _ = _mainVm.AdminSvc.GetMemberAsync(m.Id);
            _mainVm.AdminSvc.DismissDebtorAsync(m.Id);

            // The user session is refreshed only for members not shown as in use at any computer.
            if (!IsMemberCurrentlyLoggedIn(m.Id))
                _mainVm.AdminSvc.RefreshUserSessionAsync(m.Id);
        }

        // Members with a non-empty cart, used only for the wording of the summary toast.
        var processed = _payAllMembers.Where(m => _payCartsByMember.TryGetValue(m.Id, out var c) && c.Count > 0).ToList();
        AdminToast.Show(
            processed.Count == 1
                ? $"Paid {MoneyFormatter.Format(chargeAmount, currency)} for {processed[0].Username}."
                : $"Paid {MoneyFormatter.Format(chargeAmount, currency)} for {processed.Count} members.",
            isError: false);

        // The continuation runs off the UI thread, so the flag is reset through the dispatcher.
        _ = Task.Delay(1500).ContinueWith(_ =>
        {
            try { Dispatcher.Invoke(() => _mainVm.AdminSvc.MuteSuccessToasts = false); }
            catch { /* dispatcher may be gone during app shutdown */ }
        });
        Close();
    }

    // Is this member's account currently logged in at any computer?
    private bool IsMemberCurrentlyLoggedIn(int memberId) =>
        _mainVm.DashboardVM.Computers.Any(c => c.MemberId == memberId && c.IsInUse);

    // A guest's session was reassigned to another customer while paying. If that happened
    // for a member in this Pay session, the amounts shown are no longer valid, so the payment is cancelled.
    private void OnGuestIdentitySwapped(int memberIdA, int memberIdB)
    {
        // Only swaps involving a member in this payment cancel the dialog. Swaps involving other
        // members are ignored.
        bool relevant = _payAllMembers.Any(m => m.Id == memberIdA || m.Id == memberIdB);
        if (!relevant) return;

        Dispatcher.Invoke(() =>
        {
            AdminToast.Show("One of these customers' sessions was just reassigned elsewhere — payment cancelled. Reopen Pay to see current amounts.", isError: true);
            Close();
        });
    }
}
