using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Rennetor.Server;

/// <summary>
/// 自绘深色对话框
/// </summary>
internal class DarkDialog : Window
{
    /// <summary>
    /// Stays Cancel unless a button handler sets it, so closing by any other route (Alt+F4, Owner
    /// closing) reads as Cancel even in the OK-only layout.
    /// </summary>
    internal MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    /// <summary>
    /// 构建一个自绘深色对话框
    /// </summary>
    /// <param name="message">消息内容</param>
    /// <param name="title">对话框标题</param>
    /// <param name="buttons">按钮类型</param>
    /// <param name="icon">图标类型</param>
    public DarkDialog(string message, string title, MessageBoxButton buttons,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        // The window title falls back to a fixed name when none is given, while the visible header
        // below is still only drawn for a non-empty title.
        Title = string.IsNullOrEmpty(title) ? "Rennetor" : title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // Required together with WindowStyle.None; with AllowsTransparency set, the transparent
        // background lets the rounded Border corners show without a rectangular frame behind them.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Topmost = true;

        StackPanel root = new StackPanel();

        // --- 标题栏 ---
        string iconEmoji = ToEmoji(icon);
        // The header row is skipped entirely when there is neither title nor icon, so no empty
        // 12-pixel gap sits above the message.
        if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(iconEmoji))
        {
            StackPanel titleBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };

            if (!string.IsNullOrEmpty(iconEmoji))
            {
                titleBar.Children.Add(new TextBlock
                {
                    Text = iconEmoji,
                    FontSize = 18,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            if (!string.IsNullOrEmpty(title))
            {
                titleBar.Children.Add(new TextBlock
                {
                    Text = title,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = Application.Current?.TryFindResource("FontDisplay") as FontFamily ??
                                 new FontFamily("Segoe UI")
                });
            }

            root.Children.Add(titleBar);
        }

        // --- 消息 ---
        root.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 24)
        });

        // --- 按钮 ---
        StackPanel btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Any value other than YesNoCancel or YesNo, including OKCancel, falls through to the
        // single OK button.
        if (buttons == MessageBoxButton.YesNoCancel)
        {
            Button yes = Btn("Yes", "#7C5CFF", "#FFFFFF", true);
            Button no = Btn("No", "#241F44", "White");
            // isCancel makes Escape click this button and isDefault on Yes makes Enter click Yes;
            // each layout has exactly one of each.
            Button cancel = Btn("Cancel", "#333A46", "White", false, true);
            yes.Click += (_, _) =>
            {
                Result = MessageBoxResult.Yes;
                Close();
            };
            no.Click += (_, _) =>
            {
                Result = MessageBoxResult.No;
                Close();
            };
            cancel.Click += (_, _) =>
            {
                Result = MessageBoxResult.Cancel;
                Close();
            };
            btnPanel.Children.Add(yes);
            btnPanel.Children.Add(no);
            btnPanel.Children.Add(cancel);
            // Yes 默认聚焦
            Loaded += (_, _) => yes.Focus();
        }
        else if (buttons == MessageBoxButton.YesNo)
        {
            Button yes = Btn("Yes", "#7C5CFF", "#FFFFFF", true);
            Button no = Btn("No", "#333A46", "White", false, true);
            yes.Click += (_, _) =>
            {
                Result = MessageBoxResult.Yes;
                Close();
            };
            no.Click += (_, _) =>
            {
                Result = MessageBoxResult.No;
                Close();
            };
            btnPanel.Children.Add(yes);
            btnPanel.Children.Add(no);
            // Yes 默认聚焦
            Loaded += (_, _) => yes.Focus();
        }
        else // OK
        {
            // OK is both default and cancel, so Enter and Escape both close the dialog with Result
            // set to OK.
            Button ok = Btn("OK", "#7C5CFF", "#FFFFFF", true, true);
            ok.Click += (_, _) =>
            {
                Result = MessageBoxResult.OK;
                Close();
            };
            btnPanel.Children.Add(ok);
            Loaded += (_, _) => ok.Focus();
        }

        root.Children.Add(btnPanel);
        Content = WrapInBorder(root);
        // Runs last, inside the constructor, so the owner is picked from whatever window is active
        // at construction time, not when ShowDialog is called.
        SetOwner();
    }

    /// <summary>
    /// Supplies the dark rounded frame, since the window has no chrome of its own, and makes its
    /// whole surface a drag handle.
    /// </summary>
    private Border WrapInBorder(UIElement content)
    {
        Border border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x14, 0x2A)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 20, 28, 20)
        };
        border.Child = content;
        border.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove is only valid while the left button is held; calling it otherwise throws.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        return border;
    }

    /// <summary>
    /// 设置所有者窗口
    /// </summary>
    private void SetOwner()
    {
        // Candidates exclude this dialog itself and windows not yet loaded or hidden. With no
        // Application.Current the list is empty and no owner is set.
        List<Window> visibleWindows = Application.Current?.Windows.OfType<Window>()
            .Where(w => w != this && w.IsLoaded && w.Visibility == Visibility.Visible).ToList() ?? new List<Window>();

        // Preference order is the active window, then the main window, then any visible one. With
        // no owner, CenterOwner has nothing to centre on and the dialog floats unattached.
        Window? owner = visibleWindows.FirstOrDefault(w => w.IsActive) ??
                        visibleWindows.FirstOrDefault(w => w == Application.Current?.MainWindow) ??
                        visibleWindows.FirstOrDefault();

        if (owner != null) Owner = owner;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Hands focus back to the owner once the dialog is gone, so the caller's window is active
        // again. Null when SetOwner found no candidate.
        Owner?.Activate();
        base.OnClosed(e);
    }

    /// <summary>
    /// Unlisted values, including None, map to an empty string, which suppresses the icon
    /// TextBlock.
    /// </summary>
    private static string ToEmoji(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Warning => "⚠",
        MessageBoxImage.Error => "✕",
        MessageBoxImage.Information => "ℹ",
        MessageBoxImage.Question => "?",
        _ => ""
    };

    /// <summary>
    /// bg and fg must be strings that BrushConverter accepts, either a hex colour or a named colour
    /// such as "White"; an invalid string throws here.
    /// </summary>
    internal static Button Btn(string text, string bg, string fg,
        bool isDefault = false, bool isCancel = false)
    {
        Button btn = new Button
        {
            Content = text,
            MinWidth = 80,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            IsDefault = isDefault,
            IsCancel = isCancel,
            Background = (Brush)new BrushConverter().ConvertFromString(bg)!,
            Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!
        };

        // Replacing the template removes the default button chrome and hover effects, leaving only
        // a rounded border with the colour and padding bound from the button.
        ControlTemplate template = new ControlTemplate(typeof(Button));
        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
        // A TemplatedParent binding lets later changes to the button's Background or Padding reach
        // the drawn border.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
        // Centres the label inside the button's MinWidth of 80 when the text is shorter than that.
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        btn.Template = template;

        return btn;
    }
}
