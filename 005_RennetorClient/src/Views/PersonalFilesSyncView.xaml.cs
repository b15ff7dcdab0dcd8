using System.Windows.Controls;
namespace Rennetor.Client.Views;
public partial class PersonalFilesSyncView : UserControl { public PersonalFilesSyncView() { InitializeComponent(); } }
