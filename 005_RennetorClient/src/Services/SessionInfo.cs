/*
 * Plain data holders for an active session's member and billing details and for a first login's
 * required follow-up steps; they carry no logic of their own.
 */
namespace Rennetor.Client.Services
{
    public class SessionInfo
    {
        public int SessionId { get; set; }
        public int MemberId { get; set; }
        public int TimeRemainingSeconds { get; set; }
        public decimal RatePerHour { get; set; }
        public decimal MemberBalance { get; set; }
        public decimal MemberMaxDebt { get; set; }
        public bool AllowBalanceTransfer { get; set; }
        public bool LeaderboardOptOut { get; set; }
        /// <summary>
        /// Unlike the name, username and session type strings below, this has no initializer, so it
        /// stays null until something assigns it.
        /// </summary>
        public string AccentColor { get; set; }
        public bool ShowRulesGate { get; set; }
        public string MemberName { get; set; } = "";
        public string MemberUsername { get; set; } = "";
        public string SessionType { get; set; } = "";
        public int MouseSpeed { get; set; } = 10;
        public bool IsGuest { get; set; }
    }

    public class FirstLoginInfo
    {
        public int MemberId { get; set; }
        public string Username { get; set; } = "";
        public bool NeedsPasswordReset { get; set; }
        public bool NeedsProfileUpdate { get; set; }
    }
}
