/*
 * Holds a client's visual theme: two accent colors, background styles for the shell and behind
 * running apps, animation speed, glow and effect choices, and image or video backgrounds with
 * checksums. Speed is the only property that checks its input.
 */
namespace Rennetor.Shared.Models
{
    public class ClientThemeConfig
    {
        public string AccentColor { get; set; } = "#7C5CFF";
        public string AccentColor2 { get; set; } = "#2BE08B";
        public BackgroundStyle Background { get; set; }

        private double _speed = 1.0;
        public double Speed
        {
            get  => _speed;
            // NaN and infinities reset to 1.0, and anything below 0.01, including 0 and negatives,
            // is raised to 0.01. For example, -3 becomes 0.01 and 2.5 stays 2.5.
            set  => _speed = double.IsFinite(value) ? Math.Max(0.01, value) : 1.0;
        }

        public int Glow { get; set; } = 62;
        public bool PulseGlow { get; set; } = true;
        public bool Scanlines { get; set; } = true;
        public ButtonFx ButtonFx { get; set; }
        public TileFx TileFx { get; set; }
        public string ImagePath { get; set; } = "";
        public string ImageChecksum { get; set; } = "";
        public string VideoPath { get; set; } = "";
        public string VideoChecksum { get; set; } = "";
        public int VideoDim { get; set; } = 45;
        public List<string> AllowedAccentColors { get; set; } = [];
        // Background shown BEHIND games/external apps. Defaults to Mesh.
        public BackgroundStyle SessionBackground { get; set; } = BackgroundStyle.Mesh;
    }
}
