using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Rennetor.Client
{
    public partial class TimerOverlayWindow : Window
    {
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")] private static extern int  GetWindowLong(IntPtr hwnd, int nIndex);
        [DllImport("user32.dll")] private static extern int  SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndAfter,
            int x, int y, int cx, int cy, uint flags);

        private readonly DispatcherTimer _blink = new()
        {
            Interval = TimeSpan.FromMilliseconds(600)
        };
        private bool _blinkOn = true;
        private IntPtr _hwnd;

        /// <summary>
        /// Every 500 ms the window is pushed back to the top of the topmost band, since other
        /// topmost windows can still cover it.
        /// </summary>
        private readonly DispatcherTimer _topmost = new() { Interval = TimeSpan.FromMilliseconds(500) };

        public TimerOverlayWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            _blink.Tick += (_, _) =>
            {
                _blinkOn = !_blinkOn;
                // Opacity alternates between 0.92 and 0.55 every 600 ms. StopBlink returns it to
                // 0.75, the XAML starting value.
                Opacity = _blinkOn ? 0.92 : 0.55;
            };
            _topmost.Tick += (_, _) =>
            {
                // _hwnd stays zero until SourceInitialized, so earlier ticks do nothing.
                if (_hwnd != IntPtr.Zero)
                    SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            };
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
            // Clicks pass through, the window never takes focus, and it stays out of Alt+Tab.
            SetWindowLong(_hwnd, GWL_EXSTYLE,
                exStyle | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            SetWindowPos(_hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            _topmost.Start();
        }

        public void UpdateTime(string timeDisplay)
        {
            TimeText.Text = timeDisplay;
        }

        public void StartBlink() => _blink.Start();

        public void StopBlink()
        {
            _blink.Stop();
            Opacity = 0.75;
        }

        public void PositionBottomRight()
        {
            // Fixed position in device-independent units, not relative to the screen or work area.
            Left = 170;
            Top = 20;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the topmost calls against a destroyed handle.
            _blink.Stop();
            _topmost.Stop();
            base.OnClosed(e);
        }
    }
}
