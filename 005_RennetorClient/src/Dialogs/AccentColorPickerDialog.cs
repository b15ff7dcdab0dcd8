using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs
{
    public class AccentColorPickerDialog : Window
    {
        private static readonly string[] Palette =
        {
            "#7C5CFF", "#2BE08B", "#27C2E0", "#E26DFF", "#FFB02E"
        };

        public string? ChosenColor { get; private set; }

        public AccentColorPickerDialog(int memberId, List<string> allowedColors,
            string currentColor, string currentColor2, ClientService client)
        {
            Title = "Choose Accent Colors";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            Owner = Application.Current?.MainWindow;

            string chosenPrimary = string.IsNullOrEmpty(currentColor) ? Palette[0] : currentColor;
            string chosenSecondary = string.IsNullOrEmpty(currentColor2) ? Palette[1] : currentColor2;

            if (chosenPrimary == chosenSecondary) chosenSecondary = GetAutoSecondary(chosenPrimary);

            var root = new StackPanel { Margin = new Thickness(28) };

            root.Children.Add(new TextBlock
            {
                Text = "Choose Accent Colors",
                Foreground = Rennetor.Client.Services.Brushes2.B("Accent1"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 20)
            });

            var primaryBorders = new Dictionary<string, Border>();
            var secondaryBorders = new Dictionary<string, Border>();

            root.Children.Add(new TextBlock
            {
                Text = "Primary Color",
                Foreground = Rennetor.Client.Services.Brushes2.B("TextMid"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var primaryGrid = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
            foreach (string hex in Palette)
            {
                var border = MakeSwatch(hex);
                string capturedHex = hex;
                border.MouseLeftButtonDown += (_, _) =>
                {
                    if (capturedHex == chosenSecondary) return;
                    chosenPrimary = capturedHex;
                    RefreshAll(primaryBorders, secondaryBorders, ref chosenPrimary, ref chosenSecondary);
                };
                primaryBorders[hex] = border;
                primaryGrid.Children.Add(border);
            }
            root.Children.Add(primaryGrid);

            root.Children.Add(new TextBlock
            {
                Text = "Secondary Color",
                Foreground = Rennetor.Client.Services.Brushes2.B("TextMid"),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var secondaryGrid = new WrapPanel { Margin = new Thickness(0, 0, 0, 20) };
            foreach (string hex in Palette)
            {
                var border = MakeSwatch(hex);
                string capturedHex = hex;
                border.MouseLeftButtonDown += (_, _) =>
                {
                    if (capturedHex == chosenPrimary) return;
                    chosenSecondary = capturedHex;
                    RefreshAll(primaryBorders, secondaryBorders, ref chosenPrimary, ref chosenSecondary);
                };
                secondaryBorders[hex] = border;
                secondaryGrid.Children.Add(border);
            }
            root.Children.Add(secondaryGrid);

            RefreshAll(primaryBorders, secondaryBorders, ref chosenPrimary, ref chosenSecondary);

            var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            root.Children.Add(status);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = DialogButtons.Ghost("Cancel", 22, 9);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += (_, _) => Close();

            var save = DialogButtons.Primary("Save", 22, 9);
            save.Click += async (_, _) =>
            {
                save.IsEnabled = false;
                string combined = chosenPrimary + "|" + chosenSecondary;
                await client.SetAccentColorAsync(memberId, combined);
                ChosenColor = combined;
                status.Text = "Colors saved!";
                status.Foreground = Rennetor.Client.Services.Brushes2.B("Success");
                status.Visibility = Visibility.Visible;
                await System.Threading.Tasks.Task.Delay(900);
                Close();
            };

            btns.Children.Add(cancel);
            btns.Children.Add(save);
            root.Children.Add(btns);

            var border2 = new Border
            {
                Background = Rennetor.Client.Services.Brushes2.B("SurfaceCard"),
                BorderBrush = Rennetor.Client.Services.Brushes2.B("Accent1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Child = root
            };

            Content = border2;
            KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        private static Border MakeSwatch(string hex)
        {
            Color c;
            try { c = (Color)ColorConverter.ConvertFromString(hex); }
            catch { c = Colors.Gray; }
            return new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(c),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                ToolTip = hex
            };
        }

        private static void RefreshAll(
            Dictionary<string, Border> primary,
            Dictionary<string, Border> secondary,
            ref string chosenP,
            ref string chosenS)
        {
            foreach (var kv in primary)
            {
                bool isChosenP = kv.Key == chosenP;
                bool isBlocked = kv.Key == chosenS;
                kv.Value.BorderThickness = new Thickness(isChosenP ? 3 : 0);
                kv.Value.BorderBrush = isChosenP ? Brushes.White : null;
                kv.Value.Opacity = isBlocked ? 0.3 : 1.0;
                kv.Value.Cursor = isBlocked ? Cursors.No : Cursors.Hand;
            }
            foreach (var kv in secondary)
            {
                bool isChosenS = kv.Key == chosenS;
                bool isBlocked = kv.Key == chosenP;
                kv.Value.BorderThickness = new Thickness(isChosenS ? 3 : 0);
                kv.Value.BorderBrush = isChosenS ? Brushes.White : null;
                kv.Value.Opacity = isBlocked ? 0.3 : 1.0;
                kv.Value.Cursor = isBlocked ? Cursors.No : Cursors.Hand;
            }
        }

        private static string GetAutoSecondary(string primary)
        {
            foreach (string hex in Palette)
                if (hex != primary) return hex;
            return Palette[0];
        }
    }
}
