/*
 * Shows a small window that moves itself to the lower-right corner of the work area once loaded,
 * stays for four seconds, then fades out over half a second and closes.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Rennetor.Client
{
    /// <summary>
    /// Transient bottom-right corner notification shown when hide mode turns on/off.
    /// </summary>
    public partial class AdminModeToastWindow : Window
    {
        private readonly DispatcherTimer _timer;

        public AdminModeToastWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // Stopping the timer first means the fade runs once, instead of again every four
            // seconds.
            _timer.Tick += (_, _) => { _timer.Stop(); FadeOut(); };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var wa = SystemParameters.WorkArea;
            // ActualWidth and ActualHeight are set only after layout, so the positioning waits for
            // Loaded and keeps a 24-pixel gap from each edge.
            Left = wa.Right - ActualWidth - 24;
            Top  = wa.Bottom - ActualHeight - 24;
            _timer.Start();
        }

        private void FadeOut()
        {
            var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
            anim.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, anim);
        }
    }
}
