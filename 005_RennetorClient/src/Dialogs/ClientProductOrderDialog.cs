using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Shared.Helpers;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Orders products to the seat: a quantity per product, then one request per ordered product for
/// staff to accept or decline.
/// </summary>
public class ClientProductOrderDialog : Window
{
    public ClientProductOrderDialog(List<Product> products, string currencyCode, int? sessionId, int computerNumber,
                                    Func<ProductRequest, Task> submit)
    {
        Width = 440; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock { Text = "Order Products", Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Your order will be sent to staff for approval.", Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });

        var quantities = new Dictionary<Product, int>();
        var total = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        void UpdateTotal() => total.Text = "Total: " + MoneyFormatter.Format(quantities.Sum(q => q.Key.Price * q.Value), currencyCode);

        var list = new StackPanel();
        if (products.Count == 0)
            list.Children.Add(new TextBlock { Text = "No products available.", Foreground = Brushes2.B("TextMid"), FontSize = 12 });
        foreach (var p in products)
        {
            quantities[p] = 0;
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            label.Children.Add(new TextBlock { Text = p.Name, Foreground = Brushes.White, FontSize = 13 });
            label.Children.Add(new TextBlock { Text = MoneyFormatter.Format(p.Price, currencyCode), Foreground = Brushes2.B("TextMid"), FontSize = 11 });
            row.Children.Add(label);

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
            Grid.SetColumn(stepper, 1);
            row.Children.Add(stepper);
            list.Children.Add(row);
        }
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) });
        UpdateTotal();
        panel.Children.Add(total);

        var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        panel.Children.Add(status);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = DialogButtons.Ghost("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close();
        var order = DialogButtons.Primary("Order");
        order.Click += async (_, _) =>
        {
            var ordered = quantities.Where(q => q.Value > 0).ToList();
            if (ordered.Count == 0)
            {
                status.Text = "Choose at least one product.";
                status.Foreground = Brushes2.B("Danger");
                status.Visibility = Visibility.Visible;
                return;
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
            status.Text = "Order sent. Waiting for admin approval.";
            status.Foreground = Brushes2.B("Success");
            status.Visibility = Visibility.Visible;
            await Task.Delay(900);
            Close();
        };
        btns.Children.Add(cancel);
        btns.Children.Add(order);
        panel.Children.Add(btns);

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
