using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// The member's totals and each milestone's progress towards its threshold.
/// </summary>
public class MilestoneProgressDialog : CardDialog
{
    public MilestoneProgressDialog(MilestoneProgressInfo info)
        : base(440, "Milestones", $"{info.MilestonesEarned} earned  ·  {info.TotalMinutes / 60}h {info.TotalMinutes % 60}m played  ·  {info.TotalSpent:N0} spent")
    {
        var list = AddList(420);
        foreach (var m in info.Milestones)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            string mark = m.IsEarned ? "✔ " : "";
            string times = m.IsRepeatable && m.AwardCount > 0 ? $"  ×{m.AwardCount}" : "";
            row.Children.Add(new TextBlock { Text = mark + m.Name + times, Foreground = m.IsEarned ? Brushes2.B("Success") : Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(m.Description))
                row.Children.Add(new TextBlock { Text = m.Description, Foreground = Brushes2.B("TextMid"), FontSize = 11, TextWrapping = TextWrapping.Wrap });
            // A zero threshold counts as reached, so the bar never divides by zero.
            double ratio = m.Threshold <= 0 ? 1 : Math.Min(1, (double)(m.CurrentValue / m.Threshold));
            row.Children.Add(new ProgressBar
            {
                Minimum = 0, Maximum = 1, Value = ratio, Height = 6,
                Foreground = Brushes2.B("Accent1"), Background = Brushes2.B("BgBase"), BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 6, 0, 2)
            });
            row.Children.Add(new TextBlock { Text = $"{m.CurrentValue:N0} / {m.Threshold:N0}", Foreground = Brushes2.B("TextMid"), FontSize = 10 });
            list.Children.Add(row);
        }
        AddCloseButton();
    }
}
