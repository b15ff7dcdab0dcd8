using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// Manual correction of a member's balance: a signed amount and a reason, sent as
    /// AdjustMemberBalance. The server applies its own rules (full access, non-zero amount, a
    /// reason, no active session) and answers with a toast.
    /// </summary>
    public partial class BalanceAdjustmentWindow : Window
    {
        private readonly AdminService _svc;

        public BalanceAdjustmentWindow(AdminService svc, string currency)
        {
            InitializeComponent();
            _svc = svc;
            AmountLabel.Text = $"Amount ({currency}, negative to deduct)";

            _svc.MemberListReceived += OnMembers;
            Closed += (_, _) => _svc.MemberListReceived -= OnMembers;
            _ = _svc.GetMemberListAsync();
        }

        private void OnMembers(List<Member> members)
            => Dispatcher.Invoke(() => MemberCombo.ItemsSource = members.OrderBy(m => m.Username).ToList());

        private async void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (MemberCombo.SelectedItem is not Member member)
            {
                AdminToast.Show("Select a member.", true);
                return;
            }
            if (!decimal.TryParse(AmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var offset))
            {
                AdminToast.Show("Enter an amount.", true);
                return;
            }

            await _svc.AdjustMemberBalanceAsync(member.Id, offset, ReasonBox.Text.Trim());
            AmountBox.Clear();
            ReasonBox.Clear();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
