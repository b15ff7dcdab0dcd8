using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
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
public class TransactionHistoryDialog : CardDialog
{
    public TransactionHistoryDialog(List<MemberTransactionItem> items) : base(520, "Transactions")
    {
        string currency = (Application.Current?.MainWindow?.DataContext as MainViewModel)?.CurrentCurrencyCode ?? "IRT";
        var list = AddList(420, items.Count == 0 ? "No transactions yet." : null);
        foreach (var t in items.OrderByDescending(t => t.Date))
        {
            var left = new StackPanel();
            left.Children.Add(new TextBlock { Text = $"{t.Type} — {t.Description}", Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            left.Children.Add(new TextBlock
            {
                Text = DateFormatter.FormatDateTime(t.Date) + (t.IsPaid ? "" : "  ·  " + (string.IsNullOrEmpty(t.PaymentStatus) ? "Unpaid" : t.PaymentStatus)),
                Foreground = t.IsPaid ? Brushes2.B("TextMid") : Brushes2.B("Danger"), FontSize = 10
            });

            var amount = new TextBlock
            {
                Text = MoneyFormatter.Format(t.Amount, currency),
                Foreground = t.Amount < 0 ? Brushes2.B("Danger") : Brushes2.B("Success"),
                FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0)
            };
            list.Children.Add(TwoColumns(left, amount, 10));
        }
        AddCloseButton();
    }
}
