/*
 * Holds one activity-log entry as a plain record: optional employee and member ids with their
 * display names, the computer number, the entry kind and text, and, for money-related entries,
 * cost, balance, product, count and payment details. It has no behavior, and every default comes
 * from the property initializers.
 */
namespace Rennetor.Shared.Models
{
    public class ActivityLog
    {
        public int Id { get; set; }
        public int? EmployeeId { get; set; }
        public int? MemberId { get; set; }
        public int ComputerNumber { get; set; }
        public LogType LogType { get; set; }
        /// <summary>
        /// Declared non-nullable but initialized with null!, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public string Note { get; set; } = null!;

        // Enhanced fields for full Activity Log DataGrid requirements:
        public bool IsFinancial { get; set; }
        public decimal Cost { get; set; } = 0;
        public decimal? UserBalance { get; set; }
        public int? ProductId { get; set; }
        public int? ProductCount { get; set; }
        public PaymentType? PaymentMethod { get; set; }
        public DateTime? PaidDateTime { get; set; }
        /// <summary>
        /// New entries count as paid and not void unless whoever creates them says otherwise.
        /// </summary>
        public bool IsPaid { get; set; } = true;
        public bool IsVoid { get; set; } = false;

        public DateTime DateTime { get; set; } = DateTime.Now;
        public string EmployeeName { get; set; } = string.Empty;
        public string MemberUsername { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }
}
