using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rennetor.Client.Services;

namespace Rennetor.Client.Controls
{
    /// <summary>
    /// The kiosk's Alt+Tab switcher (the keyboard hook swallows the system one): lists the other
    /// programs' visible windows; each Alt+Tab moves the selection, releasing Alt brings the
    /// selected window to the front.
    /// </summary>
    public class AltTabWindow : Window
    {
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>The window in front when Alt+Tab was pressed; listed first.</summary>
        public static IntPtr InitialForegroundHandle { get; set; }

        private static AltTabWindow? _open;

        private readonly List<IntPtr> _handles;
        private readonly ListBox _list = new() { Background = Brushes.Transparent, Foreground = Brushes.White, BorderThickness = new Thickness(0) };

        private AltTabWindow(List<(IntPtr hwnd, string title)> windows)
        {
            Title = "Switch";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Width = 480;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes2.B("BgWindow");
            _handles = windows.ConvertAll(w => w.hwnd);
            foreach (var w in windows) _list.Items.Add(w.title);
            Content = new Border { Padding = new Thickness(12), Child = _list };
        }

        public static void OpenOrCycle()
        {
            if (_open != null)
            {
                _open._list.SelectedIndex = (_open._list.SelectedIndex + 1) % _open._handles.Count;
                return;
            }
            var windows = ListWindows();
            if (windows.Count == 0) return;
            _open = new AltTabWindow(windows);
            // The first entry is the window already in front, so the first press selects the next.
            _open._list.SelectedIndex = windows.Count > 1 ? 1 : 0;
            _open.Show();
        }

        public static void ActivateSelected()
        {
            var w = _open;
            if (w == null) return;
            _open = null;
            var i = w._list.SelectedIndex;
            w.Close();
            if (i < 0 || i >= w._handles.Count) return;
            var h = w._handles[i];
            if (IsIconic(h)) ShowWindow(h, 9);   // SW_RESTORE
            SetForegroundWindow(h);
        }

        private static List<(IntPtr hwnd, string title)> ListWindows()
        {
            const int GWL_EXSTYLE = -20, WS_EX_TOOLWINDOW = 0x80;
            uint self = (uint)Environment.ProcessId;
            var result = new List<(IntPtr, string)>();
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h) || (GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
                GetWindowThreadProcessId(h, out uint pid);
                if (pid == self) return true;
                var sb = new StringBuilder(256);
                if (GetWindowText(h, sb, sb.Capacity) == 0) return true;
                var entry = (h, sb.ToString());
                if (h == InitialForegroundHandle) result.Insert(0, entry); else result.Add(entry);
                return true;
            }, IntPtr.Zero);
            return result;
        }
    }
}
