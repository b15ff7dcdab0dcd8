using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Rennetor.Client
{
    public partial class VoiceMicIndicatorWindow : Window
    {
        [DllImport("user32.dll")] private static extern int  GetWindowLong(nint hwnd, int nIndex);
        [DllImport("user32.dll")] private static extern int  SetWindowLong(nint hwnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint hwndAfter,
            int x, int y, int cx, int cy, uint flags);

        private static readonly nint HWND_TOPMOST = new(-1);

        private const int  GWL_EXSTYLE      = -20;
        private const int  WS_EX_TRANSPARENT = 0x00000020;
        private const int  WS_EX_NOACTIVATE  = 0x08000000;
        private const int  WS_EX_TOOLWINDOW  = 0x00000080;
        private const uint SWP_NOMOVE        = 0x0002;
        private const uint SWP_NOSIZE        = 0x0001;
        private const uint SWP_NOACTIVATE    = 0x0010;

        /// <summary>
        /// At most one dot exists. SetActive creates a window, so call it on the UI thread.
        /// </summary>
        private static VoiceMicIndicatorWindow? _instance;

        public static void SetActive(bool active)
        {
            if (active)
            {
                if (_instance == null)
                {
                    _instance = new VoiceMicIndicatorWindow();
                    _instance.Show();
                }
            }
            else
            {
                // A failing Close is swallowed so _instance is always cleared, and the next true
                // call creates a fresh dot.
                try { _instance?.Close(); } catch { }
                _instance = null;
            }
        }

        public VoiceMicIndicatorWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            Loaded            += OnLoaded;
        }

        private void OnSourceInitialized(object? sender, System.EventArgs e)
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Clicks pass through, the dot never takes focus, and it stays out of Alt+Tab.
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Rect wa = SystemParameters.WorkArea;
            // Runs after layout so ActualWidth is known. The dot sits 16 units in from the work
            // area's top-right corner: a right edge of 1920 and a width of 14 give Left 1890.
            Left  = wa.Right  - ActualWidth  - 16;
            Top   = wa.Top    + 16;
        }
    }
}
