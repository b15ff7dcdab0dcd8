/*
 * Code-behind for the connecting view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Rennetor.Client.Views;

public partial class ConnectingView
{
    public ConnectingView()
    {
        InitializeComponent();
    }
}
