/*
 * Code-behind for a stock view that asks its view model to refresh once and switches between two
 * date-picker pairs to match the calendar setting. Changes to visibility and to the data context
 * both call TryLoad. TryLoad runs RefreshCommand the first time the control is visible while it
 * holds a StockControlViewModel. UserControl_Loaded applies the current calendar and subscribes to
 * CalendarHelper.CalendarChanged, and Unloaded removes that subscription. Under the "Solar"
 * calendar the Pdp pickers are shown and push their selected dates into the view model's FromDate
 * and ToDate; otherwise the Dp pickers are shown.
 */
using Rennetor.Admin.ViewModels;
using Rennetor.Shared.Models;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Rennetor.Admin.Views
{
    public partial class StockControlView : System.Windows.Controls.UserControl
    {
        public StockControlView()
        {
            InitializeComponent();
            // Load when the view actually appears — not only in the constructor.
            IsVisibleChanged += (_, _) => TryLoad();
            DataContextChanged += (_, _) => TryLoad();
            Unloaded += UserControl_Unloaded;
        }

        private void ApplyCalendarLanguage(string cal)
        {
            // Dispatcher.Invoke lets this run correctly even if CalendarChanged is raised off the
            // UI thread.
            Dispatcher.Invoke(() =>
            {
                var isSolar = cal == "Solar";
                DpStockFrom.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
                DpStockTo.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
                PdpStockFrom.Visibility = isSolar ? Visibility.Visible : Visibility.Collapsed;
                PdpStockTo.Visibility = isSolar ? Visibility.Visible : Visibility.Collapsed;
                // On switching to Solar, any dates already picked in the Dp pickers are copied
                // across so the selected range carries over.
                if (isSolar)
                {
                    if (DpStockFrom.SelectedDate.HasValue) PdpStockFrom.SelectedDate = DpStockFrom.SelectedDate.Value;
                    if (DpStockTo.SelectedDate.HasValue) PdpStockTo.SelectedDate = DpStockTo.SelectedDate.Value;
                }
            });
        }

        private void PdpStockFrom_SelectedDateChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is StockControlViewModel vm && PdpStockFrom.SelectedDate.HasValue)
                vm.FromDate = PdpStockFrom.SelectedDate.Value;
        }

        private void PdpStockTo_SelectedDateChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is StockControlViewModel vm && PdpStockTo.SelectedDate.HasValue)
                vm.ToDate = PdpStockTo.SelectedDate.Value;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCalendarLanguage(CalendarHelper.Current);
            // Paired with the removal in UserControl_Unloaded so the helper's event stops
            // referencing this view once it is unloaded.
            CalendarHelper.CalendarChanged += ApplyCalendarLanguage;
            TryLoad();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            CalendarHelper.CalendarChanged -= ApplyCalendarLanguage;
        }

        // DataContext and IsVisible arrive in no guaranteed order; the data is loaded
        // only once, when we first become visible for real.
        private bool _loaded;
        private void TryLoad()
        {
            if (_loaded || !IsVisible || DataContext is not StockControlViewModel vm) return;
            // Set before Execute so that a visibility or context event raised during the refresh
            // cannot start a second load.
            _loaded = true;
            vm.RefreshCommand.Execute(null);
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text unless every character is a digit; for example "12" is accepted
            // and "1a" is blocked.
            e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
        }

    }
}
