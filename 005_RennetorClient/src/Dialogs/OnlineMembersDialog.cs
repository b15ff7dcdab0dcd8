using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Dialogs;

/// <summary>
/// Who is playing where: one row per member in a session, with the app they run when known.
/// </summary>
public class OnlineMembersDialog : CardDialog
{
    public OnlineMembersDialog(List<OnlineMemberInfo> members) : base(420, "Online Members")
    {
        var list = AddList(360, members.Count == 0 ? "Nobody else is online." : null);
        foreach (var m in members)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            row.Children.Add(new TextBlock { Text = m.MemberName, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold });
            // The app line is left out when the PC reports no running app.
            string where = string.IsNullOrEmpty(m.ComputerName) ? $"PC-{m.ComputerNumber:D2}" : m.ComputerName;
            row.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(m.AppName) ? where : $"{where}  ·  {m.AppName}",
                Foreground = Brushes2.B("TextMid"), FontSize = 11
            });
            list.Children.Add(row);
        }
        AddCloseButton();
    }
}
