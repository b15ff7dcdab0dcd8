/*
 * A modal WPF dialog lets the user pick a destination computer tile and returns it, or null when
 * the dialog is dismissed. MoveTargetPicker.Show builds a MoveTargetPickerWindow, runs it with
 * ShowDialog and reads SelectedTarget only when the dialog result is true. The window builds its
 * whole visual tree in code: a borderless rounded frame, a header with a close button, a combo box
 * of targets and a button row. Combo box selections are pushed into a MoveTargetPickerModel. Its
 * CanConfirm enables the move button, and its TryConfirm decides whether Accept closes the dialog
 * with a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Admin.ViewModels;

namespace Rennetor.Admin.Windows;

public static class MoveTargetPicker
{
    public static ComputerTileViewModel? Show(IEnumerable<ComputerTileViewModel> targets)
    {
        var window = new MoveTargetPickerWindow(targets);
        // ShowDialog returns a nullable bool, so both false and null give null here; a target
        // comes back only through Accept.
        return window.ShowDialog() == true ? window.SelectedTarget : null;
    }
}

internal sealed class MoveTargetPickerWindow : Window
{
    /// <summary>
    /// Holds the selection state; the window confirms through the model rather than reading the
    /// combo box directly.
    /// </summary>
    private readonly MoveTargetPickerModel<ComputerTileViewModel> _model;
    private readonly Button _moveButton;
    private readonly ComboBox _picker;

    internal MoveTargetPickerWindow(IEnumerable<ComputerTileViewModel> targets)
    {
        _model = new MoveTargetPickerModel<ComputerTileViewModel>(targets);
        Title = "Move Customer";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // With no window style, transparency allowed and a transparent background, the rounded
        // Border from WrapInBorder becomes the visible frame. Because there is no system title
        // bar, dragging and closing are handled in code.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var container = new StackPanel { Margin = new Thickness(28) };
        container.Children.Add(BuildHeader());
        container.Children.Add(new TextBlock
        {
            Text = "Select the destination device.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 12)
        });
        _moveButton = BuildButton("Move Customer", "#7C5CFF", "#FFFFFF", isDefault: true);
        // Starts disabled because nothing is selected yet; the SelectionChanged handler recomputes
        // it from CanConfirm. Since the button is the default, Enter reaches Accept only once it
        // is enabled.
        _moveButton.IsEnabled = false;
        _moveButton.Click += (_, _) => Accept();

        _picker = new ComboBox
        {
            ItemsSource = _model.Targets,
            ItemTemplate = BuildTargetTemplate(),
            MinWidth = 320,
            Margin = new Thickness(0, 0, 0, 24),
            MaxDropDownHeight = 280
        };
        _picker.SelectionChanged += (_, _) =>
        {
            // The as-cast yields null when the selection is cleared, and the button state is then
            // recomputed from the model.
            _model.SelectedTarget = _picker.SelectedItem as ComputerTileViewModel;
            _moveButton.IsEnabled = _model.CanConfirm;
        };
        container.Children.Add(_picker);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancelButton = BuildButton("Cancel", "#2A2748", "#FFFFFF", isCancel: true);
        // Setting DialogResult on a modal window closes it; false makes Show return null.
        cancelButton.Click += (_, _) => DialogResult = false;
        buttonRow.Children.Add(_moveButton);
        buttonRow.Children.Add(cancelButton);
        container.Children.Add(buttonRow);

        Content = WrapInBorder(container);
        // Runs before the window is shown, so CenterOwner has an owner to center on when one is
        // found.
        SetOwner();
        Loaded += (_, _) => _picker.Focus();
        KeyDown += (_, e) =>
        {
            // Escape closes the dialog with a false result, so Show returns null.
            if (e.Key == Key.Escape) DialogResult = false;
        };
    }

    /// <summary>
    /// Set only in Accept after the model confirms, and read by Show after the dialog closes.
    /// </summary>
    internal ComputerTileViewModel? SelectedTarget { get; private set; }

    private DockPanel BuildHeader()
    {
        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 12) };
        // The fully transparent background leaves only the glyph visible, and isCancel makes this
        // a second cancel button.
        var close = BuildButton("x", "#00000000", "#A29FBD", isCancel: true);
        close.MinWidth = 0;
        close.Padding = new Thickness(6, 2, 6, 2);
        close.Margin = new Thickness(8, 0, 0, 0);
        close.FontWeight = FontWeights.Normal;
        close.Click += (_, _) => DialogResult = false;
        // The hover colour is swapped in, and MouseLeave restores the same foreground that was
        // passed to BuildButton.
        close.MouseEnter += (_, _) => close.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x54, 0x70));
        close.MouseLeave += (_, _) => close.Foreground = new SolidColorBrush(Color.FromRgb(0xA2, 0x9F, 0xBD));
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);

        header.Children.Add(new TextBlock
        {
            Text = "Move Customer",
            Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = Application.Current?.TryFindResource("FontDisplay") as FontFamily
                         ?? new FontFamily("Segoe UI")
        });
        return header;
    }

    private void Accept()
    {
        // If the model refuses, the dialog stays open and SelectedTarget keeps its previous value.
        if (!_model.TryConfirm(out var selectedTarget))
        {
            return;
        }

        SelectedTarget = selectedTarget;
        DialogResult = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Brings the owner back to the foreground after the dialog closes, so focus returns to it.
        Owner?.Activate();
        base.OnClosed(e);
    }

    private Border WrapInBorder(UIElement content)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x14, 0x2A)),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(28, 22, 28, 22),
            Child = content
        };
        border.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove works only while the left button is down, hence the state check. Without
            // this handler the title-bar-less window could not be moved.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        return border;
    }

    private void SetOwner()
    {
        // Candidate owners are the app's other loaded, visible windows; with no Application the
        // list is empty.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                        .Where(window => window != this && window.IsLoaded && window.Visibility == Visibility.Visible)
                        .ToList()
                    ?? [];
        // Prefers the active window, then the main window, then any candidate. If none exist,
        // Owner stays unset.
        var activeWindow = owner.FirstOrDefault(window => window.IsActive)
                           ?? owner.FirstOrDefault(window => window == System.Windows.Application.Current?.MainWindow)
                           ?? owner.FirstOrDefault();
        if (activeWindow != null)
        {
            Owner = activeWindow;
        }
    }

    private static DataTemplate BuildTargetTemplate()
    {
        var template = new DataTemplate(typeof(ComputerTileViewModel));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var number = new FrameworkElementFactory(typeof(TextBlock));
        // D2 pads to at least two digits, so a Number of 7 renders "PC-07 - " and 123 renders
        // "PC-123 - ", followed by the Name block.
        number.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ComputerTileViewModel.Number))
        {
            StringFormat = "PC-{0:D2} - "
        });
        number.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x7C, 0x5C, 0xFF)));
        number.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        panel.AppendChild(number);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ComputerTileViewModel.Name)));
        name.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        panel.AppendChild(name);

        template.VisualTree = panel;
        return template;
    }

    private static Button BuildButton(string text, string background, string foreground,
        bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            BorderThickness = new Thickness(0),
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand,
            IsDefault = isDefault,
            IsCancel = isCancel,
            Background = (Brush)new BrushConverter().ConvertFromString(background)!,
            Foreground = (Brush)new BrushConverter().ConvertFromString(foreground)!
        };
        // Replacing the template drops the default button chrome. Background and Padding are bound
        // through TemplatedParent, so per-button settings such as the close button's smaller
        // padding still take effect, and the content is centered.
        var template = new ControlTemplate(typeof(Button));
        var backgroundBorder = new FrameworkElementFactory(typeof(Border));
        backgroundBorder.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding(nameof(Control.Background))
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        backgroundBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        backgroundBorder.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding(nameof(Control.Padding))
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent)
        });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        backgroundBorder.AppendChild(presenter);
        template.VisualTree = backgroundBorder;
        button.Template = template;
        return button;
    }
}
