using System.Windows.Controls;
using Rennetor.Admin.ViewModels;

namespace Rennetor.Admin.Views;

/// <summary>
/// Pricing profiles and daily caps, shown on the Settings page. The lists are fetched the first
/// time the section is visible with its PricingViewModel attached.
/// </summary>
public partial class PricingView : UserControl
{
    private bool _loaded;

    public PricingView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) => TryInitLoad();
        DataContextChanged += (_, _) => TryInitLoad();
    }

    private void TryInitLoad()
    {
        if (_loaded || !IsVisible || DataContext is not PricingViewModel vm) return;
        _loaded = true;
        vm.RefreshCommand.Execute(null);
    }
}
