using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// The frame the kiosk's smaller dialogs share, after ClientBookingDialog: a borderless window on
/// the main window, a rounded card with a heading (and an optional line under it), Escape to close.
/// Each dialog adds its own content to Body.
/// </summary>
public abstract class CardDialog : Window
{
    protected readonly StackPanel Body = new() { Margin = new Thickness(28) };
    TextBlock? _status;

    protected CardDialog(double width, string title, string? subtitle = null)
    {
        Width = width; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Owner = Application.Current?.MainWindow;

        Body.Children.Add(new TextBlock { Text = title, Foreground = Brushes2.B("Accent1"), FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, subtitle == null ? 16 : 6) });
        if (subtitle != null)
            Body.Children.Add(new TextBlock { Text = subtitle, Foreground = Brushes2.B("TextMid"), FontSize = 11, Margin = new Thickness(0, 0, 0, 16) });

        Content = new Border
        {
            Background = Brushes2.B("SurfaceCard"),
            BorderBrush = Brushes2.B("Accent1"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = Body
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>
    /// Adds a scrolling list and returns the panel its rows go in; emptyText, when given, is its
    /// first line.
    /// </summary>
    protected StackPanel AddList(double maxHeight, string? emptyText = null, double bottom = 16)
    {
        var list = new StackPanel();
        if (emptyText != null)
            list.Children.Add(new TextBlock { Text = emptyText, Foreground = Brushes2.B("TextMid"), FontSize = 12 });
        Body.Children.Add(new ScrollViewer { Content = list, MaxHeight = maxHeight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, bottom) });
        return list;
    }

    /// <summary>
    /// A list row: left takes the width, right keeps its own.
    /// </summary>
    protected static Grid TwoColumns(UIElement left, UIElement right, double bottom)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, bottom) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(right, 1);
        row.Children.Add(left);
        row.Children.Add(right);
        return row;
    }

    protected void AddCloseButton(double top = 0)
    {
        var close = DialogButtons.Primary("Close");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, top, 0, 0);
        close.Click += (_, _) => Close();
        Body.Children.Add(close);
    }

    /// <summary>
    /// Adds the hidden status line, then Cancel and the action button; returns the action button.
    /// </summary>
    protected Button AddActionButtons(string action)
    {
        _status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        Body.Children.Add(_status);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = DialogButtons.Ghost("Cancel");
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => Close();
        var btn = DialogButtons.Primary(action);
        btns.Children.Add(cancel);
        btns.Children.Add(btn);
        Body.Children.Add(btns);
        return btn;
    }

    protected void ShowStatus(string text, bool ok)
    {
        _status!.Text = text;
        _status.Foreground = ok ? Brushes2.B("Success") : Brushes2.B("Danger");
        _status.Visibility = Visibility.Visible;
    }
}
