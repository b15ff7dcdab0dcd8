/*
 * Collects a positive money amount, typed or picked from preset buttons, then asks for a payment
 * method and exposes the amount, paid flag and method id once ShowDialog returns true. Each preset
 * becomes a button carrying its amount in Tag; clicking one writes that amount into the input,
 * whose TextChanged handler enables or disables Confirm.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows;

public partial class AddTimeCreditWindow : Window
{
    private readonly string _currencyCode;
    private readonly List<PaymentMethod> _paymentMethods;

    public decimal Amount { get; private set; }
    public bool    IsPaid { get; private set; }
    public int?    PaymentMethodId { get; private set; }
    public string? Notes  { get; private set; } = "";

    public AddTimeCreditWindow(List<TimeCreditPreset> presets, string currencyCode, List<PaymentMethod>? paymentMethods = null)
    {
        InitializeComponent();
        _currencyCode = currencyCode;
        _paymentMethods = paymentMethods ?? new List<PaymentMethod>();

        // Build preset chips
        if (presets.Count == 0)
        {
            // With no presets, both the label and the panel are hidden.
            PresetsLabel.Visibility = Visibility.Collapsed;
            PresetsPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            foreach (var preset in presets)
            {
                // A preset with a blank label shows its amount formatted in the window's currency
                // instead.
                var btn = new Button
                {
                    Content         = string.IsNullOrWhiteSpace(preset.Label)
                                        ? MoneyFormatter.Format(preset.Amount, currencyCode)
                                        : preset.Label,
                    Tag             = preset.Amount,
                    Padding         = new Thickness(12, 6, 12, 6),
                    Margin          = new Thickness(0, 0, 8, 8),
                    Background      = new SolidColorBrush(Color.FromRgb(36, 31, 68)),
                    Foreground      = Brushes.White,
                    Cursor          = Cursors.Hand,
                    BorderThickness = new Thickness(0),
                };
                btn.Click += PresetBtn_Click;
                PresetsPanel.Children.Add(btn);
            }
        }

        AmountInput.Focus();
    }

    private void PresetBtn_Click(object sender, RoutedEventArgs e)
    {
        // ToString and the decimal.TryParse calls below both use the current culture, so the
        // written text parses back to the same amount.
        if (sender is Button btn && btn.Tag is decimal amount)
            AmountInput.Text = amount.ToString();
    }

    private void AmountInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Confirm is enabled only for text that parses to a value above zero, so "0" or an empty
        // box disables it.
        BtnConfirm.IsEnabled = decimal.TryParse(AmountInput.Text, out var v) && v > 0;
    }

    private void BtnConfirm_Click(object sender, RoutedEventArgs e)
    {
        // Validate the amount first so an invalid entry doesn't trigger the payment dialog.
        if (!decimal.TryParse(AmountInput.Text, out var amount) || amount <= 0) return;

        var pd = new PaymentMethodDialog(_paymentMethods, showPayLater: true) { Owner = this };
        // Cancelling the payment dialog keeps this window open with no results set.
        if (pd.ShowDialog() != true) return;

        Amount          = amount;
        IsPaid          = !pd.IsPayLater;
        // Null when the payment dialog reports no selected method.
        PaymentMethodId = pd.SelectedMethod?.Id;
        DialogResult    = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var tb = (TextBox)sender;
        // Tests the current text with the typed characters appended at its end: "12" plus "5"
        // passes as "125", while "12" plus a letter is refused.
        e.Handled = !decimal.TryParse(tb.Text + e.Text, out _);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) DialogResult = false;
        if (e.Key == Key.Enter && BtnConfirm.IsEnabled) BtnConfirm_Click(sender, e);
    }
}
