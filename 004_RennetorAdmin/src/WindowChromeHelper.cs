using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Rennetor.Admin;

/// <summary>
/// Makes the native window title-bar (and its caption buttons) match the app's dark background by
/// asking DWM for a dark caption via <see cref="DwmSetWindowAttribute"/> (dwmapi).
/// </summary>
internal static class WindowChromeHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void ApplyDarkTitleBar(Window window, System.Windows.Media.Color caption, System.Windows.Media.Color text)
    {
        // Before SourceInitialized there is no HWND, so the attributes are applied once the handle
        // exists.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Set();
        else window.SourceInitialized += (s, e) => Set();

        void Set()
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            var dark = 1;
            // The HRESULT from each call is ignored, so systems that reject an attribute simply
            // keep the default caption.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));

            // Colour red 0x12, green 0x34, blue 0x56 packs to 0x563412.
            var cap = (caption.B << 16) | (caption.G << 8) | caption.R;   // COLORREF is 0x00BBGGRR
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref cap, sizeof(int));

            var txt = (text.B << 16) | (text.G << 8) | text.R;
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref txt, sizeof(int));
        }
    }
}
