/*
 * Shows a first-login form with two birth-date pickers, one per calendar, and keeps only the
 * picker for the current calendar visible. When the calendar changes while the view is loaded, the
 * pickers swap and the date entered so far is copied into both. Submitting, by button or Enter,
 * copies both passwords into the bound view model and then runs its submit command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rennetor.Client.ViewModels;
using Rennetor.Controls;
using Rennetor.Shared.Models;
namespace Rennetor.Client.Views;

public partial class FirstLoginView : UserControl
{
    public FirstLoginView()
    {
        InitializeComponent();


        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static event from holding
        // this view after it leaves the visual tree.
        Loaded += (_, _) =>
        {
            ApplyBirthDatePickerLanguage(CalendarHelper.Current);
            CalendarHelper.CalendarChanged += ApplyBirthDatePickerLanguage;
        };
        Unloaded += (_, _) => CalendarHelper.CalendarChanged -= ApplyBirthDatePickerLanguage;
    }


    private void ApplyBirthDatePickerLanguage(string cal)
    {
        // Invoke runs the swap on the UI thread, whichever thread raised the calendar change.
        Dispatcher.Invoke(() =>
        {
            bool isSolar = cal == "Solar";
            // The date is read from the picker that was visible before the swap, so a value
            // entered there carries over to the other picker.
            var currentDate = PdpFlBirthDate.Visibility == Visibility.Visible
                ? PdpFlBirthDate.SelectedDate
                : FlBirthDatePicker.SelectedDate;

            FlBirthDatePicker.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
            PdpFlBirthDate.Visibility = isSolar ? Visibility.Visible : Visibility.Collapsed;

            if (currentDate.HasValue)
            {
                SetFlBirthDate(currentDate.Value);
            }
        });
    }

    private DateTime? GetFlBirthDate()
    {
        if (CalendarHelper.Current == "Solar")
            return PdpFlBirthDate.SelectedDate;
        return FlBirthDatePicker.SelectedDate;
    }

    private void SetFlBirthDate(DateTime date)
    {
        FlBirthDatePicker.SelectedDate = date;
        PdpFlBirthDate.SelectedDate = date;
    }

    private void PdpFlBirthDate_SelectedDateChanged(object sender, RoutedEventArgs e)
    {
        // Only the solar picker pushes its date to the view model here. A cleared selection leaves
        // the earlier value unchanged.
        if (DataContext is MainViewModel vm && PdpFlBirthDate.SelectedDate.HasValue)
        {
            vm.FlBirthDateTime = PdpFlBirthDate.SelectedDate.Value;
        }
    }

    private void FlSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so both
            // values are copied just before the command runs.
            vm.FlPwd = FlPwdBox.Password;
            vm.FlPwdConfirm = FlPwdConfirmBox.Password;
            vm.FirstLoginSubmitCommand.Execute(null);
        }
    }

    private void Fl_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            FlSubmit_Click(sender, e);
    }
}
