using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Rennetor.Client
{
    public partial class ResolutionConfirmWindow : Window
    {
        private const double BarMaxWidth = 320.0;

        /// <summary>
        /// Ticks once a second from Loaded, so with 10 starting seconds the window reverts about
        /// ten seconds after it appears.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private int _secondsLeft = 10;

        public bool Confirmed { get; private set; }

        public ResolutionConfirmWindow(int width, int height, int refreshRate)
        {
            InitializeComponent();
            ResText.Text = refreshRate > 0 ? $"{width} × {height}  @  {refreshRate} Hz" : $"{width} × {height}";
            CountdownText.Text = $"Reverting in {_secondsLeft}s...";
            ProgressBar.Width = BarMaxWidth; // başlangıçta tam dolu
            _timer.Tick += OnTick;
            Loaded += (_, _) => _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _secondsLeft--;
            // The divisor 10 must match the starting value of _secondsLeft. With 7 seconds left
            // the bar is 320 × 0.7 = 224 wide, and it reaches 0 on the last tick.
            ProgressBar.Width = BarMaxWidth * (_secondsLeft / 10.0);
            CountdownText.Text = _secondsLeft > 0 ? $"Reverting in {_secondsLeft}s..." : "Reverting...";
            if (_secondsLeft <= 0)
            {
                _timer.Stop();
                // A timeout reads the same as Revert, so callers only need to check Confirmed.
                Confirmed = false; // timeout → revert
                Close();
            }
        }

        private void Keep_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Confirmed = true;
            Close();
        }

        private void Revert_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Confirmed = false;
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                _timer.Stop();
                Confirmed = true;
                Close();
            }
            else if (e.Key == Key.Escape)
            {
                _timer.Stop();
                Confirmed = false;
                Close();
            }
        }
    }
}
