using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// The dialogs' two button looks, after the Admin's DarkDialog.Btn: Primary in the accent colour,
/// Ghost on the dark surface. Callers set the margin.
/// </summary>
public static class DialogButtons
{
    public static Button Primary(string text, double padX = 16, double padY = 8)
        => Make(text, Brushes2.B("Accent1"), Brushes.White, padX, padY);

    public static Button Ghost(string text, double padX = 16, double padY = 8)
        => Make(text, Brushes2.B("BorderSteel"), Brushes.White, padX, padY);

    private static Button Make(string text, Brush bg, Brush fg, double padX, double padY)
    {
        var btn = new Button
        {
            Content = text, MinWidth = 80,
            Padding = new Thickness(padX, padY, padX, padY),
            BorderThickness = new Thickness(0),
            FontSize = 13, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand,
            Background = bg, Foreground = fg,
        };
        // The template draws only a rounded border with the button's Background and Padding.
        var tmpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        tmpl.VisualTree = border;
        btn.Template = tmpl;
        return btn;
    }
}
