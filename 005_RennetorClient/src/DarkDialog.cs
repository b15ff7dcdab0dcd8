/*
 * Builds a dialog entirely in code: an optional coloured title, a wrapped message, and a
 * right-aligned row of buttons picked from the MessageBoxButton value. Each button stores its
 * answer in Result and closes the window, so Result is read after the window closes. The
 * constructor ends by attaching the dialog to another open window, chosen by SetOwner.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Dialogs;

namespace Rennetor.Client
{
    /// <summary>
    /// Dark-themed replacement for MessageBox with custom buttons matching the
    /// app's colour scheme.
    /// </summary>
    internal class DarkDialog : Window
    {
        /// <summary>
        /// Starts as Cancel, so closing the window without pressing any button still leaves a
        /// defined answer.
        /// </summary>
        internal MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

        public DarkDialog(string message, string title, MessageBoxButton buttons)
        {
            // An empty title still gives the window a caption, but the header text block below is
            // added only when a title was passed.
            Title = string.IsNullOrEmpty(title) ? "Rennetor" : title;
            Width = 420;
            // Width stays fixed at 420 while the height grows to fit however many lines the
            // wrapped message needs.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(22, 20, 42));
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 39, 72));
            BorderThickness = new Thickness(1);
            ShowInTaskbar = false;
            Topmost = true;

            var root = new StackPanel { Margin = new Thickness(28) };

            if (!string.IsNullOrEmpty(title))
            {
                root.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255)),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    FontFamily = Application.Current?.TryFindResource("FontDisplay") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI"),
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }

            root.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 24)
            });

            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Pick button style based on button set
            if (buttons == MessageBoxButton.YesNoCancel)
            {
                var yes    = DialogButtons.Primary("Yes", 22, 9);
                yes.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                var no     = DialogButtons.Ghost("No", 22, 9);
                no.Margin  = new System.Windows.Thickness(8, 0, 0, 0);
                var cancel = DialogButtons.Ghost("Cancel", 22, 9);
                cancel.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                // Escape clicks the IsCancel button, so it gives Cancel here, and the Loaded
                // handler puts the first keyboard focus on Cancel, not Yes.
                cancel.IsCancel = true;
                yes.Click    += (_, _) => { Result = MessageBoxResult.Yes;    Close(); };
                no.Click     += (_, _) => { Result = MessageBoxResult.No;     Close(); };
                cancel.Click += (_, _) => { Result = MessageBoxResult.Cancel; Close(); };
                btnRow.Children.Add(yes);
                btnRow.Children.Add(no);
                btnRow.Children.Add(cancel);
                Loaded += (_, _) => cancel.Focus();
            }
            else if (buttons == MessageBoxButton.YesNo)
            {
                var yes = DialogButtons.Primary("Yes", 22, 9);
                yes.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                var no  = DialogButtons.Ghost("No", 22, 9);
                no.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                // Here Escape answers No, so a YesNo dialog returns Cancel only when it is closed
                // without any button.
                no.IsCancel = true;
                yes.Click += (_, _) => { Result = MessageBoxResult.Yes; Close(); };
                no.Click  += (_, _) => { Result = MessageBoxResult.No;  Close(); };
                btnRow.Children.Add(yes);
                btnRow.Children.Add(no);
                Loaded += (_, _) => no.Focus();
            }
            else
            {
                var ok = DialogButtons.Primary("OK", 22, 9);
                ok.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                ok.IsDefault  = true;
                ok.IsCancel   = true;
                ok.Click += (_, _) => { Result = MessageBoxResult.OK; Close(); };
                btnRow.Children.Add(ok);
                Loaded += (_, _) => ok.Focus();
            }

            root.Children.Add(btnRow);
            Content = root;

            // Runs after the content is built, so CenterOwner can use the chosen owner.
            SetOwner();
        }

        private void SetOwner()
        {
            // Candidates are other loaded, visible windows. The taskbar, toast and timer-overlay
            // types are excluded, so they never become the owner.
            var others = Application.Current?.Windows.OfType<Window>()
                .Where(w => w != this && w.IsLoaded && w.Visibility == Visibility.Visible
                         && w is not Controls.TaskbarWindow
                         && w is not MessageToastWindow
                         && w is not TimerOverlayWindow
                         && w is not AdminModeToastWindow)
                .ToList() ?? new List<Window>();

            // Order of preference: the active window, then the main window if it qualifies, then
            // the first candidate. For example, with no active window and the main window visible,
            // the main window owns the dialog; with no candidates, Owner stays unset.
            var owner = others.FirstOrDefault(w => w.IsActive)
                     ?? others.FirstOrDefault(w => w == Application.Current?.MainWindow)
                     ?? others.FirstOrDefault();
            if (owner != null) Owner = owner;
        }

    }
}
