using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using Rennetor.Client.Services;

namespace Rennetor.Client
{
    public partial class SplashWindow : Window
    {
        private readonly bool _transitionMode;

        /// <summary>
        /// Set in OnClosed. A closed WPF window throws if it is shown again, so the hotkey checks
        /// this before calling Show.
        /// </summary>
        private bool _closed = false;

        public SplashWindow(bool transitionMode = false)
        {
            InitializeComponent();

            _transitionMode = transitionMode;

            // Dinamik versiyon
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version != null
                ? $"Rennetor Platform · v{version.Major}.{version.Minor}.{version.Build} (Build {version.Revision})"
                : "Rennetor Platform";

            // Dinamik copyright — mevcut yıl otomatik
            CopyrightText.Text = $"© {DateTime.Now.Year} Rennetor Client";

            // Cache yoksa Settings (⚙) ikonu görünür — kullanıcı ayar paneline düzenleyerek bağlanabilsin
            // Sadece normal açılış penceresi için
            if (!_transitionMode && LicenseCache.HasNoCache())
                EditConfigBtn.Visibility = Visibility.Visible;

            // SplashService events are static and keep this window reachable until Detach runs.
            Subscribe();

            if (transitionMode)
            {
                // Transition modunda boot panellerini (Grid, modül çipleri, footer) gizle —
                // küçük logo, durum mesajı ve ilerleme çubuğu kalsın
                Loaded += ApplyTransitionLayout;
            }
        }

        /// <summary>
        /// Runs on Loaded in transition mode only. Each lookup skips an element it cannot find.
        /// </summary>
        private void ApplyTransitionLayout(object sender, RoutedEventArgs e)
        {
            if (FindName("BootGrid") is UIElement bootGrid) bootGrid.Visibility = Visibility.Collapsed;
            if (FindName("ChipGrid") is UIElement chipGrid) chipGrid.Visibility = Visibility.Collapsed;
            if (FindName("LaunchText") is UIElement launchText) launchText.Visibility = Visibility.Collapsed;
            if (FindName("FooterPanel") is UIElement footer) footer.Visibility = Visibility.Collapsed;

            // Logo (Viewbox) küçük sabit bir boyuta zorlanır
            // Width/Height/Margin FrameworkElement üzerinden set ediliyor
            if (FindName("SplashLogo") is FrameworkElement logo)
            {
                logo.Width = 72;
                logo.Height = 72;
                logo.Margin = new Thickness(0, 0, 0, 28);
            }
        }

        // Sistem menüsünden Kapat öğesini kaldır ve klavyeyle menü açılmasını engelle
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(hwnd)?.AddHook(BlockSysMenu);

            IntPtr hMenu = GetSystemMenu(hwnd, false);
            if (hMenu != IntPtr.Zero)
                RemoveMenu(hMenu, SC_CLOSE, MF_BYCOMMAND);
        }

        private static IntPtr BlockSysMenu(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_SYSCOMMAND = 0x0112;
            const int WM_SYSKEYDOWN = 0x0104;
            const int SC_KEYMENU = 0xF100;

            // The system uses the low four bits of a system command, so they are masked off before
            // comparing.
            if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_KEYMENU)
            {
                handled = true; // Klavyeyle sistem menüsü açma istekleri reddedilir
                return IntPtr.Zero;
            }
            // Alt+Space → Sistem Menüsü kısayolu (SplashWindow'da açılmasın)
            if (msg == WM_SYSKEYDOWN && wParam.ToInt32() == 0x20)
            {
                handled = true;
                return IntPtr.Zero;
            }
            return IntPtr.Zero;
        }

        private void Subscribe()
        {
            SplashService.ModuleChanged += OnModuleChanged;
            SplashService.StatusChanged += OnStatusChanged;
            SplashService.ProgressChanged += OnProgressChanged;
            SplashService.Completed += OnCompleted;
        }

        public void Detach()
        {
            SplashService.ModuleChanged -= OnModuleChanged;
            SplashService.StatusChanged -= OnStatusChanged;
            SplashService.ProgressChanged -= OnProgressChanged;
            SplashService.Completed -= OnCompleted;
        }

        private void OnModuleChanged(int index, SplashModulePhase phase)
        {
            // BeginInvoke moves each update onto the UI thread without blocking whoever raised the
            // event.
            Dispatcher.BeginInvoke(new Action(() => ApplyModuleState(index, phase)));
        }

        private void OnStatusChanged(string text)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyStatus(text)));
        }

        private void OnProgressChanged(int percent)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyProgress(percent)));
        }

        private void OnCompleted()
        {
            // Func<Task> lets the lambda await. The 900 ms pause keeps the final status on screen
            // before closing.
            Dispatcher.BeginInvoke(new Func<System.Threading.Tasks.Task>(async () =>
            {
                OnCompletionDisplayed();
                ApplyStatus("All systems online");
                await System.Threading.Tasks.Task.Delay(900);
                CloseSplash();
            }));
        }

        /// <summary>
        /// Tüm modüller tamamlandığında çağrılır; LaunchText etiketini gösterir.
        /// </summary>
        protected virtual void OnCompletionDisplayed()
        {
            if (FindName("LaunchText") is UIElement launchText)
                launchText.Visibility = Visibility.Visible;
        }

        protected virtual void ApplyModuleState(int index, SplashModulePhase phase)
        {
            // Indexes 1 to 8 match Chip1–Chip8 and Node1–Node8, and any other index changes
            // nothing. The Tag is the lowercase phase name.
            string tag = phase.ToString().ToLowerInvariant();

            if (FindName($"Chip{index}") is FrameworkElement chip) chip.Tag = tag;
            if (FindName($"Node{index}") is FrameworkElement node) node.Tag = tag;
        }

        protected virtual void ApplyStatus(string text)
        {
            if (StatusText != null)
                StatusText.Text = text;
        }

        protected virtual void ApplyProgress(int percent)
        {
            if (ProgressFill == null || ProgressTrack == null) return;

            // ActualWidth is 0 before layout, so the track's XAML width of 620 is used. At 45% the
            // fill is 620 × 0.45 = 279 wide.
            double trackWidth = ProgressTrack.ActualWidth > 0 ? ProgressTrack.ActualWidth : 620;
            ProgressFill.Width = trackWidth * percent / 100.0;

            if (FindName("ProgressPercent") is System.Windows.Controls.TextBlock pct)
                pct.Text = $"{percent}%";
        }

        internal void CloseSplash()
        {
            // Kapatmadan önce SplashService aboneliklerini kopar
            Detach();
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _closed = true;
            // Transition modunda sinyal gönderilmez
            if (!_transitionMode)
                SplashService.SignalClosed();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            var main = Application.Current.MainWindow as MainWindow;
            if (main?.DataContext is not ViewModels.MainViewModel vm) return;

            // Hotkey: Alt+[Tuş]
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Compared by Key enum name, ignoring case, so "f6" matches. F6 is used when no hotkey
            // is configured.
            string configured = vm.SecretHotkey ?? "F6";
            if (!string.Equals(key.ToString(), configured, StringComparison.OrdinalIgnoreCase)) return;

            if (vm.IsSecretOpen)
            {
                vm.CloseSecretCommand.Execute(null);
                if (!_closed) { Show(); Activate(); }
            }
            else
            {
                vm.OpenSecretCommand.Execute(null);
                // The splash stays hidden while the panel is open and the main window takes focus.
                // Closing the panel shows the splash again.
                Hide();
                main.Activate();
            }
            e.Handled = true;
        }

        private void EditConfigBtn_Click(object sender, RoutedEventArgs e)
        {
            var main = Application.Current.MainWindow as MainWindow;
            if (main?.DataContext is not ViewModels.MainViewModel vm) return;

            var cfg = new ConfigWindow(vm) { Owner = this };
            if (cfg.ShowDialog() == true) vm.ConnectAsync();
        }

        internal static SplashWindow ShowTransition(string status)
        {
            // The window subscribes in its constructor, so the status and 50% set right after Show
            // reach it.
            var s = new SplashWindow(transitionMode: true);
            s.Show();
            SplashService.SetStatus(status);
            SplashService.SetProgress(50);
            return s;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern int RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_BYCOMMAND = 0x00000000;
    }
}
