/*
 * Records one action on a booking, linked by BookingId, with who did it, a free-text action name,
 * details and a local timestamp.
 */
namespace Rennetor.Shared.Models
{
    public class BookingLogEntry
    {
        public int Id { get; set; }
        public int BookingId { get; set; }
        public string EmployeeName { get; set; } = "";
        public string ActionType { get; set; } = ""; // "Created", "Edited", "Cancelled", "StatusChanged", etc.
        public string Details { get; set; } = "";
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
}
