using Rennetor.Shared.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Server.ViewModels
{
    /// <summary>
    /// Editor row for one PricingTimeRule: times are edited as "HH:mm" text and the days as seven
    /// check boxes; ToModel builds the rule that is saved with the profile.
    /// </summary>
    public class PricingTimeRuleVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));

        private string _label = "";
        private string _start = "00:00";
        private string _end = "24:00";
        private decimal _rate;
        private int _days = 0b_111_1111;

        public int Id { get; }

        public PricingTimeRuleVm() { }

        public PricingTimeRuleVm(PricingTimeRule rule)
        {
            Id = rule.Id;
            _label = rule.Label;
            _start = FormatMinute(rule.StartMinute);
            _end = FormatMinute(rule.EndMinute);
            _rate = rule.RatePerHour;
            _days = rule.DaysOfWeek;
        }

        public string Label { get => _label; set { _label = value; Notify(); } }
        public string StartTime { get => _start; set { _start = value; Notify(); } }
        public string EndTime { get => _end; set { _end = value; Notify(); } }
        public decimal RatePerHour { get => _rate; set { _rate = value; Notify(); } }

        // Sun = bit0 … Sat = bit6, as in PricingTimeRule.DaysOfWeek.
        public bool Sun { get => Day(0); set => SetDay(0, value); }
        public bool Mon { get => Day(1); set => SetDay(1, value); }
        public bool Tue { get => Day(2); set => SetDay(2, value); }
        public bool Wed { get => Day(3); set => SetDay(3, value); }
        public bool Thu { get => Day(4); set => SetDay(4, value); }
        public bool Fri { get => Day(5); set => SetDay(5, value); }
        public bool Sat { get => Day(6); set => SetDay(6, value); }

        private bool Day(int bit) => (_days & (1 << bit)) != 0;
        private void SetDay(int bit, bool on)
        {
            _days = on ? _days | (1 << bit) : _days & ~(1 << bit);
            Notify(new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" }[bit]);
        }

        /// <summary>
        /// Text that does not read as a time gives 0 for the start and 1440 (end of day) for the end.
        /// </summary>
        public PricingTimeRule ToModel(int profileId, int sortOrder) => new()
        {
            Id = Id,
            PricingProfileId = profileId,
            Label = Label ?? "",
            StartMinute = ParseMinute(StartTime, 0),
            EndMinute = ParseMinute(EndTime, 1440),
            RatePerHour = RatePerHour,
            DaysOfWeek = _days,
            SortOrder = sortOrder,
        };

        private static string FormatMinute(int m) => $"{m / 60:D2}:{m % 60:D2}";

        private static int ParseMinute(string? text, int fallback)
        {
            var parts = (text ?? "").Trim().Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out var h) && int.TryParse(parts[1], out var m)
                && h >= 0 && m >= 0 && m < 60 && h * 60 + m <= 1440)
                return h * 60 + m;
            return fallback;
        }
    }
}
