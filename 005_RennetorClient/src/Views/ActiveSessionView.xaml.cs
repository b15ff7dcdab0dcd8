/*
 * Code-behind for the active session view that passes app launches, category and subcategory
 * filter clicks, transfer submission and search-box Enter presses to the MainViewModel held in
 * DataContext. Each handler does nothing when DataContext is not a MainViewModel. It also shows a
 * Caps Lock warning while the transfer password box has focus, and limits decimal fields to digits
 * and a single point, both when typing and when pasting.
 */
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Rennetor.Client.ViewModels;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Views;

public partial class ActiveSessionView
{
    public ActiveSessionView()
    {
        InitializeComponent();
        // Focus and every key press re-check the Caps Lock state, while losing focus always hides
        // the warning whatever the key state.
        TransferPwdBox.GotFocus += (_, _) => UpdateTransferCapsLockWarning();
        TransferPwdBox.LostFocus += (_, _) => TransferCapsLockWarning.Visibility = Visibility.Collapsed;
        TransferPwdBox.PreviewKeyDown += (_, _) => UpdateTransferCapsLockWarning();
    }

    private void UpdateTransferCapsLockWarning()
    {
        TransferCapsLockWarning.Visibility = Keyboard.IsKeyToggled(Key.CapsLock)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnAppClick(object sender, MouseButtonEventArgs e)
    {
        // The app comes from the clicked element's own DataContext, which is the templated item,
        // while the view model is this view's DataContext.
        if (sender is FrameworkElement fe && fe.DataContext is ClientApp app
            && DataContext is MainViewModel vm)
            vm.LaunchAppCommand.Execute(app);
    }

    private void CatAll_Click(object sender, MouseButtonEventArgs e)
    {
        // Null means no specific category is chosen.
        if (DataContext is MainViewModel vm) vm.SelectedCategory = null;
    }

    private void Cat_Click(object sender, MouseButtonEventArgs e)
    {
        // The category is read from the element's Tag, not its DataContext as in OnAppClick.
        if (sender is FrameworkElement fe && fe.Tag is AppCategory cat
            && DataContext is MainViewModel vm)
            vm.SelectedCategory = cat;
    }

    private void SubCatAll_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.SelectedSubCategory = null;
    }

    private void SubCat_Click(object sender, MouseButtonEventArgs e)
    {
        // Same AppCategory source as Cat_Click, but it is written to the subcategory selection.
        if (sender is FrameworkElement fe && fe.Tag is AppCategory cat
            && DataContext is MainViewModel vm)
            vm.SelectedSubCategory = cat;
    }

    // Called whenever the volume slider value changes.
    private void ClientVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => ClientService.SetSystemVolume((int)e.NewValue);

    private void TransferSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // PasswordBox.Password cannot be bound, so it is copied into the view model by hand and
        // the box is cleared before the command runs.
        vm.TransferPassword = TransferPwdBox.Password;
        TransferPwdBox.Clear();
        vm.SubmitTransferCommand.Execute(null);
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the clear command only when it can execute, and marking it handled keeps the
        // key from going any further.
        if (e.Key == Key.Enter &&
            DataContext is MainViewModel vm &&
            vm.ClearSearchCommand.CanExecute(null))
        {
            vm.ClearSearchCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void DecimalOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // A point is allowed only while the text has none yet: typing "." into "12" passes, but
        // into "1.2" it falls through to the digit check and is rejected.
        if (e.Text == "." &&
            sender is System.Windows.Controls.TextBox tb &&
            !tb.Text.Contains('.'))
        {
            e.Handled = false;
            return;
        }
        // Every other character must be a digit. An empty composition passes, because All is true
        // on an empty string.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void DecimalOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pasted data must be a string that parses whole as a decimal under the current culture,
        // such as "12.5"; anything else cancels the paste.
        if (e.DataObject.GetDataPresent(typeof(string)))
        {
            var text = (string)e.DataObject.GetData(typeof(string))!;
            if (!decimal.TryParse(text, out _))
                e.CancelCommand();
        }
        else e.CancelCommand();
    }
}
