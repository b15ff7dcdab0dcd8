using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Rennetor.Admin.Services;
using Rennetor.Admin.ViewModels;

namespace Rennetor.Admin.Windows
{
    /// <summary>One screenshot slot of the multi-screenshot window.</summary>
    public class ScreenshotSlot : INotifyPropertyChanged
    {
        public int ComputerNumber { get; init; }
        public string Label { get; init; } = "";
        public string? Base64 { get; private set; }
        public BitmapImage? Image { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void SetShot(string base64)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            bmp.EndInit();
            bmp.Freeze();
            Base64 = base64;
            Image = bmp;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Image)));
        }
    }

    /// <summary>
    /// Screenshots of several PCs side by side. While it is open the dashboard's single-shot save
    /// prompt is suppressed and the shots land here; a click on one offers it for saving.
    /// </summary>
    public partial class MultiScreenshotWindow : Window
    {
        private readonly AdminService _svc;
        private readonly ObservableCollection<ScreenshotSlot> _slots = new();

        public MultiScreenshotWindow(AdminService svc, IEnumerable<ComputerTileViewModel> targets)
        {
            InitializeComponent();
            _svc = svc;
            // Only PCs running a client can answer.
            foreach (var t in targets.Where(t => t.HasClient))
                _slots.Add(new ScreenshotSlot { ComputerNumber = t.Number, Label = $"PC-{t.Number:D2}  {t.Name}" });
            ShotsList.ItemsSource = _slots;

            _svc.SuppressScreenshotPopup = true;
            _svc.ScreenshotReceived += OnScreenshotReceived;
            Closed += (_, _) =>
            {
                _svc.ScreenshotReceived -= OnScreenshotReceived;
                _svc.SuppressScreenshotPopup = false;
            };

            RequestAll();
        }

        private void RequestAll()
        {
            foreach (var s in _slots)
                _ = _svc.SendCommandAsync(s.ComputerNumber, "SCREENSHOT");
            UpdateStatus();
        }

        private void OnScreenshotReceived(int pcNumber, string imageBase64)
        {
            Dispatcher.Invoke(() =>
            {
                var slot = _slots.FirstOrDefault(s => s.ComputerNumber == pcNumber);
                if (slot is null) return;
                try { slot.SetShot(imageBase64); } catch (Exception) { return; }
                UpdateStatus();
            });
        }

        private void UpdateStatus()
            => StatusText.Text = $"{_slots.Count(s => s.Image != null)} of {_slots.Count} received";

        private void Shot_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ScreenshotSlot { Base64: { } b64 } slot) return;
            ScreenshotSaveHelper.SaveJpeg(b64, $"PC-{slot.ComputerNumber:D2}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg", this);
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RequestAll();

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_DragMove(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
