using System;
using System.Windows.Threading;

namespace Rennetor.Client.Services
{
    internal static class WallClockTicker
    {
        private static readonly DispatcherTimer _timer;

        public static event Action? Tick;

        static WallClockTicker()
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (_, _) => Tick?.Invoke();
            _timer.Start();
        }
    }
}
