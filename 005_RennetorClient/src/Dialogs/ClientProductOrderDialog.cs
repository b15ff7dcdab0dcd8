using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Orders products to the seat: a quantity per product, then one request per ordered product for
/// staff to accept or decline.
/// </summary>
public class ClientProductOrderDialog : CardDialog
{
    public ClientProductOrderDialog(List<Product> products, string currencyCode, int? sessionId, int computerNumber,
                                    Func<ProductRequest, Task> submit)
        : base(440, "Order Products", "Your order will be sent to staff for approval.")
    {
        var quantities = new Dictionary<Product, int>();
        var total = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        void UpdateTotal() => total.Text = "Total: " + MoneyFormatter.Format(quantities.Sum(q => q.Key.Price * q.Value), currencyCode);

        var list = AddList(360, products.Count == 0 ? "No products available." : null, 12);
        foreach (var p in products)
        {
            quantities[p] = 0;
            var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new TextBlock { Text = p.Name, Foreground = Brushes.White, FontSize = 13 });
            label.Children.Add(new TextBlock { Text = MoneyFormatter.Format(p.Price, currencyCode), Foreground = Brushes2.B("TextMid"), FontSize = 11 });

            var qty = new TextBlock { Text = "0", Foreground = Brushes.White, FontSize = 13, Width = 28, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var minus = DialogButtons.Ghost("−", 10, 4);
            minus.MinWidth = 0;
            var plus = DialogButtons.Ghost("+", 10, 4);
            plus.MinWidth = 0;
            var product = p;
            minus.Click += (_, _) => { if (quantities[product] > 0) quantities[product]--; qty.Text = quantities[product].ToString(); UpdateTotal(); };
            plus.Click  += (_, _) => { quantities[product]++; qty.Text = quantities[product].ToString(); UpdateTotal(); };
            var stepper = new StackPanel { Orientation = Orientation.Horizontal };
            stepper.Children.Add(minus);
            stepper.Children.Add(qty);
            stepper.Children.Add(plus);
            list.Children.Add(TwoColumns(label, stepper, 8));
        }
        UpdateTotal();
        Body.Children.Add(total);

        var order = AddActionButtons("Order");
        order.Click += async (_, _) =>
        {
            var ordered = quantities.Where(q => q.Value > 0).ToList();
            if (ordered.Count == 0)
            {
                ShowStatus("Choose at least one product.", false); return;
            }
            order.IsEnabled = false;
            // The request carries what the view model's single-product order fills in.
            foreach (var (p, n) in ordered.Select(q => (q.Key, q.Value)))
                await submit(new ProductRequest
                {
                    ProductId      = p.Id,
                    ProductName    = p.Name,
                    Quantity       = n,
                    UnitPrice      = p.Price,
                    SessionId      = sessionId,
                    ComputerNumber = computerNumber
                });
            ShowStatus("Order sent. Waiting for admin approval.", true);
            await Task.Delay(900);
            Close();
        };
    }
}
