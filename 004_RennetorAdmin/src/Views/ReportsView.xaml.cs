/*
 * Shows the HTML report built by ReportsViewModel in a WebView2 preview, switches between
 * Gregorian and solar date pickers, and saves the report to a file. On load it creates the browser
 * from one environment shared by all instances, then subscribes to the view model, the main
 * window's MainViewModel and the static CalendarChanged event. On unload it undoes each
 * subscription and disposes the browser. HTML that arrives before the browser is ready is buffered
 * in _pendingHtml and shown once initialization finishes. The preview host is visible only when a
 * report exists and the login overlay is hidden.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Rennetor.Admin.ViewModels;

namespace Rennetor.Admin.Views
{
    public partial class ReportsView : UserControl
    {
        private ReportsViewModel? _vm;
        private MainViewModel? _mainVm;
        private WebView2? _browser;
        private bool _browserReady;
        /// <summary>
        /// Only the latest HTML received while the browser was not ready; LoadHtml overwrites any
        /// earlier value.
        /// </summary>
        private string? _pendingHtml;

        private static CoreWebView2Environment? _sharedEnv;
        /// <summary>
        /// Started once, when the type is first used, so every ReportsView awaits the same
        /// environment creation instead of creating its own.
        /// </summary>
        private static readonly Task<CoreWebView2Environment> _envInitTask = InitializeEnvironmentAsync();

        public ReportsView()
        {
            InitializeComponent();
        }

        private static async Task<CoreWebView2Environment> InitializeEnvironmentAsync()
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Rennetor", "Admin", "WebView2");

            // If creation with the per-user folder throws, it is retried with WebView2's defaults;
            // if that also throws, the exception surfaces where the task is awaited in
            // UserControl_Loaded.
            try
            {
                return await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }
            catch
            {
                // Fallback: let WebView2 pick its own default data dir
                return await CoreWebView2Environment.CreateAsync();
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded sets _browser back to null, so each new load after an unload builds a fresh
            // browser.
            if (_browser == null)
            {
                try
                {
                    var env = await _envInitTask;
                    _sharedEnv = env;
                    _browser = new WebView2();
                    WebPreviewHost.Children.Add(_browser);
                    await _browser.EnsureCoreWebView2Async(env);
                    // Set only after EnsureCoreWebView2Async completes, so LoadHtml buffers HTML
                    // that arrives during the await instead of using a null CoreWebView2.
                    _browserReady = true;
                    if (_pendingHtml != null)
                    {
                        _browser.CoreWebView2.NavigateToString(_pendingHtml);
                        _pendingHtml = null;
                    }
                }
                catch (System.Exception)
                {
                    // On failure the half-built control is removed and the view runs without a
                    // preview; LoadHtml then keeps storing HTML in _pendingHtml.
                    if (_browser != null)
                    {
                        WebPreviewHost.Children.Remove(_browser);
                        _browser = null;
                    }
                    _browserReady = false;
                }
            }

            // Paired with the unsubscribe in UserControl_Unloaded; a report generated before this
            // view loaded is shown at once.
            _vm = DataContext as ReportsViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                if (_vm.GeneratedHtml != null)
                    LoadHtml(_vm.GeneratedHtml);
            }

            _mainVm = Window.GetWindow(this)?.DataContext as MainViewModel;
            if (_mainVm != null)
            {
                _mainVm.PropertyChanged += OnMainVmPropertyChanged;
                ApplyOverlayVisibility();
            }

            // Applied now for the current calendar, then again on every CalendarChanged.
            ApplyCalendarLanguage(Rennetor.Shared.Models.CalendarHelper.Current);
            Rennetor.Shared.Models.CalendarHelper.CalendarChanged += ApplyCalendarLanguage;
        }

        private void ApplyCalendarLanguage(string cal)
        {
            // Dispatcher.Invoke lets this run correctly when CalendarChanged is raised off the UI
            // thread.
            Dispatcher.Invoke(() =>
            {
                bool isSolar = cal == "Solar";
                DpFrom.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
                DpTo.Visibility = isSolar ? Visibility.Collapsed : Visibility.Visible;
                PdpFrom.Visibility = isSolar ? Visibility.Visible : Visibility.Collapsed;
                PdpTo.Visibility = isSolar ? Visibility.Visible : Visibility.Collapsed;

                // Switching to Solar copies the Gregorian pickers' dates into the solar pickers;
                // switching back copies nothing.
                if (isSolar)
                {
                    if (DpFrom.SelectedDate.HasValue) PdpFrom.SelectedDate = DpFrom.SelectedDate.Value;
                    if (DpTo.SelectedDate.HasValue) PdpTo.SelectedDate = DpTo.SelectedDate.Value;
                }
            });
        }

        private void PdpFrom_SelectedDateChanged(object sender, RoutedEventArgs e)
        {
            // A cleared solar picker leaves DateFrom at its previous value, because null
            // selections are ignored.
            if (_vm != null && PdpFrom.SelectedDate.HasValue)
                _vm.DateFrom = PdpFrom.SelectedDate.Value;
        }

        private void PdpTo_SelectedDateChanged(object sender, RoutedEventArgs e)
        {
            if (_vm != null && PdpTo.SelectedDate.HasValue)
                _vm.DateTo = PdpTo.SelectedDate.Value;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so without this the view would stay referenced and keep
            // receiving calendar changes.
            Rennetor.Shared.Models.CalendarHelper.CalendarChanged -= ApplyCalendarLanguage;

            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm = null;
            }
            if (_mainVm != null)
            {
                _mainVm.PropertyChanged -= OnMainVmPropertyChanged;
                _mainVm = null;
            }
            if (_browser != null)
            {
                // Errors from removing or disposing are swallowed so the remaining cleanup still
                // runs.
                try { WebPreviewHost.Children.Remove(_browser); }
                catch { }
                try { _browser.Dispose(); }
                catch { }
                _browser = null;
                _browserReady = false;
                _pendingHtml = null;
            }
        }

        void LoadHtml(string html)
        {
            // Navigates now when ready; otherwise the HTML waits for UserControl_Loaded to
            // navigate after initialization.
            if (_browserReady && _browser?.CoreWebView2 != null)
                _browser.CoreWebView2.NavigateToString(html);
            else
                _pendingHtml = html;
        }

        void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A load failure is swallowed so the overlay visibility is still recomputed.
            if (e.PropertyName == nameof(ReportsViewModel.GeneratedHtml) && _vm?.GeneratedHtml != null)
                Dispatcher.Invoke(() => { try { LoadHtml(_vm.GeneratedHtml); } catch { } ApplyOverlayVisibility(); });
            else if (e.PropertyName == nameof(ReportsViewModel.HasReport))
                Dispatcher.Invoke(ApplyOverlayVisibility);
        }

        private void OnMainVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ShowLoginOverlay))
                Dispatcher.Invoke(ApplyOverlayVisibility);
        }

        private void ApplyOverlayVisibility()
        {
            // Example: a report exists but the login overlay is up, so the host is collapsed; a
            // WebView2 draws above WPF content and would otherwise cover the overlay.
            bool overlayActive = _mainVm?.ShowLoginOverlay == true;
            bool hasContent = _vm?.HasReport == true;
            WebPreviewHost.Visibility = (!overlayActive && hasContent) ? Visibility.Visible : Visibility.Collapsed;
        }

        void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name uses DateFrom and DateTo formatted as yyyyMMdd.
            if (_vm?.GeneratedHtml == null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Financial Report",
                Filter = "HTML File (*.html)|*.html",
                FileName = $"Report_{_vm.DateFrom:yyyyMMdd}_{_vm.DateTo:yyyyMMdd}.html",
                DefaultExt = ".html"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Only IO, access and security errors are reported to the user; any other
                    // exception propagates.
                    File.WriteAllText(dlg.FileName, _vm.GeneratedHtml, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    DarkMessageBox.Show($"Could not save the report:\n{ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                DarkMessageBox.Show($"Report saved to:\n{dlg.FileName}",
                    "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
