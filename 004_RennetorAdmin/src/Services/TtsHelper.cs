using System;
using System.IO;
using System.Windows.Media;

namespace Rennetor.Admin.Services
{
    public static class TtsHelper
    {
        private static readonly string VoicesDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "voices");

        public static bool Enabled { get; set; } = true;

        private const double Volume = 0.7;

        private static MediaPlayer? _player;

        public static void Speak(string fileStem)
        {
            if (!Enabled) return;
            string path = Path.Combine(VoicesDir, fileStem + ".wav");
            if (!File.Exists(path)) return;
            _player ??= new MediaPlayer();
            _player.Open(new Uri(path));
            _player.Volume = Volume;
            _player.Play();
        }
    }
}
