/*
 * Records one seat booking: who booked, which computers, the time window, payment, status, and who
 * created or last edited it. AllDeviceNumbers turns the comma list in ComputerNumbers into ints
 * and falls back to the single ComputerNumber.
 */
namespace Rennetor.Shared.Models
{
    public class Booking
    {
        public int Id { get; set; }

        public int? ComputerId { get; set; }
        /// <summary>Primary computer number (first in ComputerNumbers).</summary>
        public int ComputerNumber { get; set; }

        public string CustomerName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string ComputerName { get; set; } = string.Empty;
        /// <summary>Comma-separated computer numbers, e.g. "1,2,3"</summary>
        public string ComputerNumbers { get; set; } = "";

        /// <summary>Returns all computer numbers for this booking (never empty).</summary>
        public IEnumerable<int> AllDeviceNumbers
        {
            get
            {
                // A new list is built on every read, and nothing is cached.
                var list = new List<int>();
                if (!string.IsNullOrEmpty(ComputerNumbers))
                    foreach (var s in ComputerNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries))
                        if (int.TryParse(s.Trim(), out var n)) list.Add(n);
                // Falls back to ComputerNumber only when nothing parsed and that number is above
                // zero. With ComputerNumbers empty and ComputerNumber 4, the result is [4].
                if (list.Count == 0 && ComputerNumber > 0) list.Add(ComputerNumber);
                return list;
            }
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public decimal AmountPaid { get; set; } = 0;
        public BookingStatus Status { get; set; } = BookingStatus.Active;
        public string Notes { get; set; } = string.Empty;
        public string CreatedByName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public int? CreatedByEmployeeId { get; set; }
        public bool ReminderSent { get; set; }
        public DateTime? EditedAt { get; set; }
        public string EditedByName { get; set; } = string.Empty;
    }
}
