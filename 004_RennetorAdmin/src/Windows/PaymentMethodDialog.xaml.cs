/*
 * Modal picker for a payment method or for deferring payment. After a true DialogResult the caller
 * reads either SelectedMethod or IsPayLater. Confirm is enabled only while a method is selected,
 * and the key handler routes Escape, Enter, F1 and digit keys to the same handlers as the buttons.
 */
using Rennetor.Shared.Models;
using System.Windows;
using System.Windows.Input;

namespace Rennetor.Admin.Windows
{
    public partial class PaymentMethodDialog : Window
    {
        public PaymentMethod? SelectedMethod { get; private set; }
        public bool IsPayLater { get; private set; }

        /// <summary>
        /// showPayLater false collapses the pay-later button, which also turns off F1 because the
        /// key handler checks its visibility.
        /// </summary>
        public PaymentMethodDialog(IEnumerable<PaymentMethod> methods, bool showPayLater = true)
        {
            InitializeComponent();
            MethodList.ItemsSource = methods;
            if (!showPayLater) BtnPayLater.Visibility = Visibility.Collapsed;
        }

        private void MethodList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => BtnConfirm.IsEnabled = MethodList.SelectedItem != null;

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window; with nothing selected the click does
            // nothing.
            if (MethodList.SelectedItem is PaymentMethod pm) { SelectedMethod = pm; DialogResult = true; }
        }

        private void BtnPayLater_Click(object sender, RoutedEventArgs e)
        {
            IsPayLater = true;
            // SelectedMethod stays null on this path.
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { DialogResult = false; return; }

            // Enter → confirm selected method
            if (e.Key == Key.Enter && BtnConfirm.IsEnabled)
            {
                BtnConfirm_Click(sender, e);
                return;
            }

            // F1 → pay later
            if (e.Key == Key.F1 && BtnPayLater.Visibility == System.Windows.Visibility.Visible)
            {
                BtnPayLater_Click(sender, e);
                return;
            }

            // 1-9 or NumPad1-9 → pick payment method by position
            var index = e.Key switch
            {
                Key.D1 or Key.NumPad1 => 1,
                Key.D2 or Key.NumPad2 => 2,
                Key.D3 or Key.NumPad3 => 3,
                Key.D4 or Key.NumPad4 => 4,
                Key.D5 or Key.NumPad5 => 5,
                Key.D6 or Key.NumPad6 => 6,
                Key.D7 or Key.NumPad7 => 7,
                Key.D8 or Key.NumPad8 => 8,
                Key.D9 or Key.NumPad9 => 9,
                _ => (int?)null
            };

            // The digit is 1-based. Example: with two methods, pressing 3 does nothing; with
            // three, it selects index 2 and confirms at once. Only the first nine methods are
            // reachable by key.
            if (index.HasValue && index.Value <= MethodList.Items.Count)
            {
                MethodList.SelectedIndex = index.Value - 1;
                BtnConfirm_Click(sender, e);
            }
        }
    }
}
