/*
 * Holds one display resolution and refresh rate, shown as text like "1920 × 1080,  60 Hz".
 */
namespace Rennetor.Client
{
    internal sealed class DisplayModeItem
    {
        public int Width { get; }
        public int Height { get; }
        public int RefreshRate { get; }

        public DisplayModeItem(int w, int h, int hz) { Width = w; Height = h; RefreshRate = hz; }

        public override string ToString() => $"{Width} × {Height},  {RefreshRate} Hz";
    }
}
