using System.Windows.Controls;
namespace Rennetor.Client.Views;
public partial class LockedView : UserControl { public LockedView() { InitializeComponent(); } }
