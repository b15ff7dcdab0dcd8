using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Client.ViewModels;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// The member's sessions, time credits, products and wallet moves, newest first. Amounts are in
/// the kiosk's current currency; unpaid items say so.
/// </summary>
public class TransactionHistoryDialog : Window
{
    public TransactionHistoryDialog(List<MemberTransactionItem> items)
    {
        Width = 520; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        string currency = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.CurrentCurrencyCode ?? "IRT";

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Transactions", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });

        var list = new StackPanel();
        if (items.Count == 0)
            list.Children.Add(new TextBlock { Text = "No transactions yet.", Foreground = Brushes2.B("TextMid"), FontSize = 12 });
        foreach (var t in items.OrderByDescending(t => t.Date))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = $"{t.Type} — {t.Description}", Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            left.Children.Add(new TextBlock
            {
                Text = DateFormatter.FormatDateTime(t.Date) + (t.IsPaid ? "" : "  ·  " + (string.IsNullOrEmpty(t.PaymentStatus) ? "Unpaid" : t.PaymentStatus)),
                Foreground = t.IsPaid ? Brushes2.B("TextMid") : Brushes2.B("Danger"), FontSize = 10
            });
            row.Children.Add(left);

            var amount = new TextBlock
            {
                Text = MoneyFormatter.Format(t.Amount, currency),
                Foreground = t.Amount < 0 ? Brushes2.B("Danger") : Brushes2.B("Success"),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(amount, 1);
            row.Children.Add(amount);
            list.Children.Add(row);
        }
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 16) });

        var close = DialogButtons.Primary("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => Close();
        panel.Children.Add(close);

        Content = new Border
        {
            Background = Brushes2.B("SurfaceCard"),
            BorderBrush = Brushes2.B("Accent1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = panel
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }
}
