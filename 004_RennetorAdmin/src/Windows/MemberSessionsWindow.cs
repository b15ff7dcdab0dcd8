/*
 * Plain data classes that carry display rows for member session views: a member's items, extra
 * active sessions on other computers, and log records. They hold values only, with no logic or
 * change notification.
 */
using System;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Clipboard = System.Windows.Clipboard;

namespace Rennetor.Admin.Windows
{
    /// <summary>
    /// Flags such as IsSession, IsTimeCredit and IsOffer sit beside TypeIcon; the class itself does
    /// not keep them consistent.
    /// </summary>
    internal class UserSessionItemViewModel
    {
        public string TypeIcon { get; set; } = "";
        public bool IsPaid { get; set; }
        public bool IsVoid { get; set; }
        public bool IsActive { get; set; }
        public bool IsSession { get; set; }
        public bool IsTimeCredit { get; set; }
        public bool IsOffer { get; set; }
        public int ItemId { get; set; }
        /// <summary>
        /// Holds the date as a DateTime next to the formatted Date text, so rows can be ordered
        /// without parsing strings.
        /// </summary>
        public DateTime SortDate { get; set; }
        public string Description { get; set; } = "";
        public string Date { get; set; } = "";
        /// <summary>
        /// The numeric cost is kept apart from CostDisplay, which holds only its formatted text.
        /// </summary>
        public decimal RawCost { get; set; }
        public string CostDisplay { get; set; } = "";
        public string StatusText { get; set; } = "";
        public decimal DiscountApplied { get; set; }
        public int? DiscountOfferId { get; set; }
    }

    internal class ExtraActiveSessionViewModel
    {
        public int ComputerNumber { get; set; }
        /// <summary>
        /// PcLabel, Duration and Cost are already formatted strings; ComputerNumber keeps the
        /// numeric value.
        /// </summary>
        public string PcLabel { get; set; } = "";
        public string Duration { get; set; } = "";
        public string Cost { get; set; } = "";
    }

    internal class LogItemViewModel
    {
        /// <summary>
        /// LogType keeps the enum value, while TypeIcon and TypeLabel hold its display text.
        /// </summary>
        public LogType LogType { get; set; }
        public string TypeIcon { get; set; } = "";
        public string TypeLabel { get; set; } = "";
        public string ActionLabel { get; set; } = "";
        public string DateDisplay { get; set; } = "";
        public string CostDisplay { get; set; } = "";
        public string BalanceDisplay { get; set; } = "";
        public string Employee { get; set; } = "";
        public string Details { get; set; } = "";
    }
}
