/*
 * Lets staff pick a duration with hour and minute steppers or typed values, previews its cost at a
 * fixed hourly rate, and on confirm asks for a payment method before closing. The _hours and
 * _minutes fields hold the duration: steppers change them and call SyncBoxes to rewrite both
 * boxes, typing updates them through TimeBox_TextChanged, and both paths end in RefreshPrice.
 * TotalHours and IsPaid are set only when the dialog closes with true.
 */
using System.Windows;
using System.Windows.Input;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

public partial class AddTimeByDurationWindow : Window
{
    private readonly decimal         _ratePerHour;
    private readonly string          _currencyCode;
    private readonly List<PaymentMethod> _paymentMethods;

    /// <summary>
    /// Starts at one hour so the dialog opens with a duration that can be confirmed at once.
    /// </summary>
    private int  _hours      = 1;
    private int  _minutes;
    /// <summary>
    /// Stays false during InitializeComponent, so TextChanged events raised while the XAML loads
    /// change no fields and reach no controls before the constructor has set them.
    /// </summary>
    private bool _initialized;

    /// <summary>Total added time as fractional hours (hours + minutes/60).</summary>
    public decimal TotalHours { get; private set; }

    /// <summary>True when staff chose to pay now; false when they chose Pay Later.</summary>
    public bool IsPaid { get; private set; }

    public AddTimeByDurationWindow(
        decimal                    ratePerHour,
        string                     currencyCode,
        List<PaymentMethod>?       paymentMethods = null)
    {
        InitializeComponent();
        _ratePerHour    = ratePerHour;
        _currencyCode   = currencyCode;
        _paymentMethods = paymentMethods ?? new List<PaymentMethod>();
        _initialized    = true;
        SyncBoxes();
        Loaded += (_, _) => BtnConfirm.Focus();
    }

    // ── Price preview ──────────────────────────────────────────────────────

    private void RefreshPrice()
    {
        if (!_initialized) return;

        var totalMinutes = _hours * 60 + _minutes;
        BtnConfirm.IsEnabled = totalMinutes > 0;

        if (totalMinutes <= 0)
        {
            PriceLabel.Text = "—";
            return;
        }

        if (_ratePerHour > 0)
        {
            // Prices by the minute, not by whole hours: at a rate of 4 and 90 minutes, 4 × 90 / 60
            // = 6.
            var cost = _ratePerHour * totalMinutes / 60m;
            PriceLabel.Text = MoneyFormatter.Format(cost, _currencyCode);
        }
        else
        {
            // Rate not configured — show just the duration informatively.
            var displayH = totalMinutes / 60;
            // With no rate, 90 minutes shows "1h 30m" and 45 minutes shows "45m".
            var displayM = totalMinutes % 60;
            PriceLabel.Text = displayH > 0 ? $"{displayH}h {displayM:D2}m" : $"{displayM}m";
        }
    }

    private void SyncBoxes()
    {
        HoursBox.Text   = _hours.ToString();
        MinutesBox.Text = _minutes.ToString("D2");
        RefreshPrice();
    }

    // ── Stepper buttons ────────────────────────────────────────────────────

    private void BtnHourMinus_Click(object sender, RoutedEventArgs e)
    {
        if (_hours > 0) { _hours--; SyncBoxes(); }
    }

    private void BtnHourPlus_Click(object sender, RoutedEventArgs e)
    {
        if (_hours < 99) { _hours++; SyncBoxes(); }
    }

    private void BtnMinMinus_Click(object sender, RoutedEventArgs e)
    {
        // Steps in quarter hours and borrows an hour below zero: 1h 00m becomes 0h 45m, while 0h
        // 00m stays at zero.
        _minutes -= 15;
        if (_minutes < 0)
        {
            if (_hours > 0) { _hours--; _minutes += 60; }
            else              _minutes = 0;
        }
        SyncBoxes();
    }

    private void BtnMinPlus_Click(object sender, RoutedEventArgs e)
    {
        _minutes += 15;
        // Carries into hours: 0h 45m becomes 1h 00m, and at 99 hours the hour stays 99 while the
        // minutes wrap to 00.
        if (_minutes >= 60)
        {
            _hours   = Math.Min(99, _hours + 1);
            _minutes -= 60;
        }
        SyncBoxes();
    }

    // ── Manual text entry ──────────────────────────────────────────────────

    private void TimeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_initialized) return;

        if (sender == HoursBox)
        {
            // Hours are clamped to 0–99; text that does not parse, such as an empty box, keeps the
            // old _hours but still refreshes the price.
            if (int.TryParse(HoursBox.Text, out var h)) _hours = Math.Clamp(h, 0, 99);
            RefreshPrice();
        }
        else // MinutesBox
        {
            if (int.TryParse(MinutesBox.Text, out var m))
            {
                // Overflow carry: e.g. typing 75 → 1 h 15 m
                if (m > 59)
                {
                    // The minutes box holds at most two digits, so m is at most 99 and adds at
                    // most one hour; SyncBoxes then writes the remainder back into the box.
                    _hours  = Math.Min(99, _hours + m / 60);
                    _minutes = m % 60;
                    SyncBoxes();
                    return;
                }
                _minutes = m;
                RefreshPrice();
            }
        }
    }

    /// <summary>
    /// The length check counts selected characters as replaced: with "05" and nothing selected a
    /// third digit is refused, but with both digits selected it is accepted.
    /// </summary>
    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Block non-digit input on numeric text boxes.
        if (!int.TryParse(e.Text, out _))
        {
            e.Handled = true;
            return;
        }
        // Cap minutes at 2 digits.
        if (sender == MinutesBox && MinutesBox.Text.Length - MinutesBox.SelectionLength + e.Text.Length > 2)
            e.Handled = true;
    }

    // ── Confirm / cancel ───────────────────────────────────────────────────

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        var totalMinutes = _hours * 60 + _minutes;
        if (totalMinutes <= 0) return;

        var dlg = new PaymentMethodDialog(_paymentMethods, showPayLater: true) { Owner = this };
        // Cancelling the payment dialog keeps this window open with its results unset.
        if (dlg.ShowDialog() != true) return;

        // 90 minutes gives 1.5 hours.
        TotalHours   = (decimal)totalMinutes / 60;
        IsPaid       = !dlg.IsPayLater;
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
        if (e.Key == Key.Enter && BtnConfirm.IsEnabled) BtnConfirm_Click(sender, e);
    }
}
