/*
 * A member's booking request: the member, computers, requested window, notes, request time and the
 * admin's answer. Status is a plain string that starts at "Pending".
 */
namespace Rennetor.Shared.Models
{
    public class ClientBookingRequestInfo
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public string MemberName { get; set; } = "";
        public int ComputerNumber { get; set; }
        public string ComputerNumbers { get; set; } = "";
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string? Notes { get; set; }
        public DateTime RequestedAt { get; set; }
        public string Status { get; set; } = "Pending";
        public string? AdminNote { get; set; }
    }
}
