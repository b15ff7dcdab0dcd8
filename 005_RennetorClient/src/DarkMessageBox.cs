/*
 * Shows modal dark-themed dialogs in place of the system message box. Show and Confirm delegate to
 * DarkDialog and read its Result, while ShowChoice builds a DarkChoiceDialog with two caller-named
 * buttons and returns 1 or 2. DarkChoiceDialog builds its whole visual tree in code. It then picks
 * an owner among the application's open windows, skipping overlay and toast windows, so it centers
 * over the window in use. Each call blocks in ShowDialog until the dialog closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Dialogs;

namespace Rennetor.Client
{
    public static class DarkMessageBox
    {
        public static MessageBoxResult Show(string message, string title = "",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        {
            var dlg = new DarkDialog(message, title, buttons) { };
            dlg.ShowDialog();
            return dlg.Result;
        }

        /// <summary>
        /// Any result other than Yes returns false.
        /// </summary>
        public static bool Confirm(string message, string title = "Confirm")
            => Show(message, title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;

        /// <summary>
        /// Returns 1 for the first option and 2 for the second; closing the dialog any other way
        /// also returns 2.
        /// </summary>
        public static int ShowChoice(string message, string title, string option1, string option2)
        {
            var dlg = new DarkChoiceDialog(message, title, option1, option2) { };
            dlg.ShowDialog();
            return dlg.Choice;
        }
    }

    internal class DarkChoiceDialog : Window
    {
        /// <summary>
        /// Defaults to 2, so Escape (btn2 is the cancel button) or the caption's close button reads
        /// as the second option.
        /// </summary>
        internal int Choice { get; private set; } = 2;

        public DarkChoiceDialog(string message, string title, string option1, string option2)
        {
            Title = string.IsNullOrEmpty(title) ? "Rennetor" : title;
            Width = 420; SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x14, 0x2A));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x27, 0x48));
            BorderThickness = new Thickness(1);
            ShowInTaskbar = false;

            // A provisional owner, replaced below when a better visible parent is found.
            Owner = System.Windows.Application.Current?.MainWindow;

            var panel = new StackPanel { Margin = new Thickness(28) };

            // The heading is shown only for a non-empty title, but the window caption falls back
            // to "Rennetor".
            if (!string.IsNullOrEmpty(title))
                panel.Children.Add(new TextBlock
                {
                    Text = title,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground  = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)),
                    FontSize     = 15, FontWeight = FontWeights.Bold,
                    Margin       = new Thickness(0, 0, 0, 12),
                    FontFamily   = System.Windows.Application.Current?.TryFindResource("FontDisplay") as FontFamily
                                   ?? new FontFamily("Segoe UI")
                });

            panel.Children.Add(new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.White, FontSize = 13,
                Margin = new Thickness(0, 0, 0, 24)
            });

            // The primary first option sits to the left of the ghost second option, and both are
            // right-aligned.
            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var btn1 = DialogButtons.Primary(option1, 22, 9);
            btn1.Margin = new Thickness(8, 0, 0, 0);
            var btn2 = DialogButtons.Ghost(option2, 22, 9);
            btn2.Margin = new Thickness(8, 0, 0, 0);
            btn2.IsCancel = true;

            // Each handler records the choice before closing, so ShowChoice sees it once
            // ShowDialog returns.
            btn1.Click += (_, _) => { Choice = 1; Close(); };
            btn2.Click += (_, _) => { Choice = 2; Close(); };
            btns.Children.Add(btn1);
            btns.Children.Add(btn2);
            panel.Children.Add(btns);
            Content = panel;

            // Candidates are loaded, visible windows other than this dialog. The taskbar, message
            // toast, timer overlay and admin-mode toast windows are excluded so the dialog is
            // never parented to them. With no current application the list is empty.
            var parentCandidates = System.Windows.Application.Current?.Windows.OfType<Window>()
                .Where(w => w != this && w.IsLoaded && w.Visibility == Visibility.Visible
                            && !(w is Rennetor.Client.Controls.TaskbarWindow)
                            && !(w is MessageToastWindow)
                            && !(w is TimerOverlayWindow)
                            && !(w is AdminModeToastWindow))
                .ToList()
                ?? new System.Collections.Generic.List<Window>();

            // The order of preference is the active window, then the main window if it qualifies,
            // then the first candidate; when none qualifies, the MainWindow owner set earlier
            // stays.
            var parent = parentCandidates.FirstOrDefault(w => w.IsActive)
                         ?? parentCandidates.FirstOrDefault(w => w == System.Windows.Application.Current?.MainWindow)
                         ?? parentCandidates.FirstOrDefault();
            if (parent != null) Owner = parent;

            // Focus starts on the second option, so keyboard activation without moving focus picks
            // 2.
            Loaded += (_, _) => { btn2.Focus(); }; 
        }

        /// <summary>
        /// Builds a flat button whose background and foreground come from color strings parsed by
        /// BrushConverter; the template below replaces the default chrome with a Border of corner
        /// radius 6.
        /// </summary>
        static Button MakeBtn(string text, string bg, string fg, bool isCancel = false)
        {
            var btn = new Button
            {
                Content = text, MinWidth = 80,
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0),
                BorderThickness = new Thickness(0),
                FontSize = 13, FontWeight = FontWeights.Bold, Cursor = System.Windows.Input.Cursors.Hand,
                IsCancel = isCancel,
                Background = (Brush)new BrushConverter().ConvertFromString(bg),
                Foreground = (Brush)new BrushConverter().ConvertFromString(fg),
            };
            var tmpl = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            // TemplatedParent bindings make the Border follow the Button's own Background and
            // Padding, so later changes to those properties still show.
            border.SetBinding(Border.BackgroundProperty,  new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetBinding(Border.PaddingProperty,     new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(VerticalAlignmentProperty,   VerticalAlignment.Center);
            border.AppendChild(content);
            tmpl.VisualTree = border;
            // Holding only a Border and a centered ContentPresenter, this template has no hover or
            // pressed visual states.
            btn.Template = tmpl;
            return btn;
        }
    }
}
