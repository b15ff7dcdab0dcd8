using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Rennetor.Shared.Models
{
    // ────────────────────────────────────────────────────────────────────────
    // DeviceTypeDefinition
    //
    // DeviceTypeInt=0,1,2 are the built-in PC tiers; 3 is the built-in PlayStation.
    // ────────────────────────────────────────────────────────────────────────
    public class DeviceTypeDefinition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when called with no argument. The
        /// explicit nameof calls cover dependent properties.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        public int Id { get; set; }

        /// <summary>Integer stored in DB/sessions.</summary>
        public int DeviceTypeInt { get; set; }

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set { _name = value; Notify(); }
        }

        /// <summary>Whether this device type has a client (CafeClient.exe) installed.</summary>
        public bool HasClient { get; set; } = true;

        /// <summary>FK to app_security_profiles — assigned to devices of this type.</summary>
        private int? _securityProfileId;
        public int? SecurityProfileId
        {
            get => _securityProfileId;
            // Also raises SecurityProfileName, because its getter can fall back to a value built
            // from this id.
            set { _securityProfileId = value; Notify(); Notify(nameof(SecurityProfileName)); }
        }

        /// <summary>Display name resolved from SecurityProfileId — not saved to file.</summary>
        private string? _securityProfileName;
        /// <summary>
        /// Ignored by both System.Text.Json and Newtonsoft, so only SecurityProfileId is persisted
        /// and the name must be resolved again after load.
        /// </summary>
        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public string SecurityProfileName
        {
            // With no resolved name, the id is shown instead. For example, Id 7 gives "#7", and a
            // null Id gives "None".
            get => _securityProfileName ?? (SecurityProfileId.HasValue ? $"#{SecurityProfileId}" : "None");
            set { _securityProfileName = value; Notify(); }
        }

        /// <summary>Typed reference to the SecurityProfile — set by InitSecurityProfileRef after load.</summary>
        private object? _securityProfileRef;
        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public object? SecurityProfileRef
        {
            get => _securityProfileRef;
            set
            {
                _securityProfileRef = value;
                if (value == null)
                { SecurityProfileId = null; SecurityProfileName = "None"; }
                else
                {
                    // Reflection reads Id and Name so any profile type with those property names
                    // fits. A non-int Id leaves SecurityProfileId as it was, and a null Name keeps
                    // the previous display name.
                    var id   = value.GetType().GetProperty("Id")?.GetValue(value);
                    var name = value.GetType().GetProperty("Name")?.GetValue(value) as string;
                    if (id is int i) SecurityProfileId = i;
                    if (name != null) SecurityProfileName = name;
                }
                Notify(nameof(SecurityProfileRef));
            }
        }

        /// <summary>Sets the profile reference and keeps the display name in sync.</summary>
        public void InitSecurityProfileRef(object? profile)
        {
            // Writes the backing field directly, bypassing the SecurityProfileRef setter, so
            // SecurityProfileId is not touched. Loading a reference after deserialization
            // therefore never overwrites the stored FK.
            _securityProfileRef = profile;
            if (profile == null) _securityProfileName = "None";
            else
            {
                var name = profile.GetType().GetProperty("Name")?.GetValue(profile) as string;
                if (name != null) _securityProfileName = name;
            }
            Notify(nameof(SecurityProfileRef));
            Notify(nameof(SecurityProfileName));
        }

        /// <summary>FK to pricing profile — applies pricing intervals to devices of this type.</summary>
        public int? PricingProfileId { get; set; }

        /// <summary>Pricing profile display name — not saved to file.</summary>
        private string? _pricingProfileName;
        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public string PricingProfileName
        {
            get => _pricingProfileName ?? (PricingProfileId.HasValue ? $"#{PricingProfileId}" : "None");
            set { _pricingProfileName = value; Notify(); }
        }

        /// <summary>Typed reference to PricingProfile — bound directly in WPF.</summary>
        private object? _pricingProfileRef;
        [JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public object? PricingProfileRef
        {
            get => _pricingProfileRef;
            set
            {
                _pricingProfileRef = value;
                if (value == null)
                {
                    // PricingProfileId is a plain auto-property without notification. Binding
                    // listeners learn of the change only through the PricingProfileName
                    // notification below.
                    PricingProfileId = null;
                    _pricingProfileName = "None";
                }
                else
                {
                    // Same reflection rule as the security profile: a non-int Id is ignored and a
                    // null Name keeps the old name.
                    var id   = value.GetType().GetProperty("Id")?.GetValue(value);
                    var name = value.GetType().GetProperty("Name")?.GetValue(value) as string;
                    if (id is int i) PricingProfileId = i;
                    if (name != null) _pricingProfileName = name;
                }
                Notify(nameof(PricingProfileRef));
                Notify(nameof(PricingProfileName));
            }
        }

        /// <summary>Sets the pricing profile reference and its display name.</summary>
        public void InitPricingProfileRef(object? profile)
        {
            // The backing field is set directly, so PricingProfileId stays as loaded.
            _pricingProfileRef  = profile;
            // A profile without a readable string Name shows "Unknown" rather than falling back to
            // "#id".
            _pricingProfileName = profile == null ? "None"
                : profile.GetType().GetProperty("Name")?.GetValue(profile) as string ?? "Unknown";
            Notify(nameof(PricingProfileRef));
            Notify(nameof(PricingProfileName));
        }

        /// <summary>Hex color for the badge background, e.g. #1A1730.</summary>
        private string _badgeColor = "#1A1730";
        public string BadgeColor
        {
            get => _badgeColor;
            set { _badgeColor = value; Notify(); }
        }

        /// <summary>Hex color for the badge text, e.g. #6E8BFF.</summary>
        private string _textColor = "#6E8BFF";
        public string TextColor
        {
            get => _textColor;
            set { _textColor = value; Notify(); }
        }

        /// <summary>Minimum number of players this device type supports. Default = 1.</summary>
        public int MinPlayers { get; set; } = 1;

        /// <summary>Maximum number of players this device type supports.</summary>
        public int MaxPlayers { get; set; } = 1;

        /// <summary>Display order in the admin list.</summary>
        public int SortOrder { get; set; }

        /// <summary>Whether this type is built-in.</summary>
        public bool IsBuiltIn { get; set; }

        // ── Display settings ────────────────────────────────────────────────────
        // 0 = send None (don't change resolution)
        public int ResolutionWidth  { get; set; } = 0;
        /// <summary>
        /// Only a width and height that are both non-zero count as a resolution. A single zero
        /// means none is sent.
        /// </summary>
        public int ResolutionHeight { get; set; } = 0;
        /// <summary>Refresh rate in Hz. 0 = send None (don't change).</summary>
        public int RefreshRate { get; set; } = 0;

        /// <summary>ComboBox display string — "1920×1080" or "None".</summary>
        public string ResolutionString
        {
            // Both dimensions must be non-zero. Width 1920 with height 0 still reads as "None".
            get => ResolutionWidth != 0 && ResolutionHeight != 0
                   ? $"{ResolutionWidth}×{ResolutionHeight}" : "None";
            set {
                if (string.IsNullOrEmpty(value) || value == "None")
                { ResolutionWidth = 0; ResolutionHeight = 0; }
                else {
                    // Splits on the multiplication sign '×', not the letter 'x'. "1920x1080" fails
                    // to parse and leaves the width and height unchanged, though notifications
                    // still fire.
                    var parts = value.Split('×');
                    // A malformed string is ignored silently rather than resetting the resolution
                    // to 0.
                    if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                    { ResolutionWidth = w; ResolutionHeight = h; }
                }
                Notify(nameof(ResolutionString));
                Notify(nameof(ResolutionWidth));
                Notify(nameof(ResolutionHeight));
            }
        }

        /// <summary>ComboBox display string — "120 Hz" or "None".</summary>
        public string RefreshRateString
        {
            // 0 is the "don't change" marker, so it is displayed as "None".
            get => RefreshRate != 0 ? $"{RefreshRate} Hz" : "None";
            set {
                if (string.IsNullOrEmpty(value) || value == "None")
                    RefreshRate = 0;
                else
                    RefreshRate = int.TryParse(value.Replace(" Hz", "").Trim(), out int r) ? r : 0;
                Notify(nameof(RefreshRateString));
                Notify(nameof(RefreshRate));
            }
        }

        /// <summary>
        /// Lets ComboBoxes and lists show the type's name without a display template.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>Built-in default device types.</summary>
        public static DeviceTypeDefinition[] BuiltInDefaults => new[]
        {
            new DeviceTypeDefinition { Id=0, DeviceTypeInt=0, Name="Low End",       HasClient=true,  BadgeColor="#1A1730", TextColor="#6E8BFF", SortOrder=0, IsBuiltIn=true, MinPlayers=1, MaxPlayers=1 },
            new DeviceTypeDefinition { Id=1, DeviceTypeInt=1, Name="Mid Range",     HasClient=true,  BadgeColor="#0C2A1C", TextColor="#2BE08B", SortOrder=1, IsBuiltIn=true, MinPlayers=1, MaxPlayers=1 },
            new DeviceTypeDefinition { Id=2, DeviceTypeInt=2, Name="High End",      HasClient=true,  BadgeColor="#2C220A", TextColor="#FFB02E", SortOrder=2, IsBuiltIn=true, MinPlayers=1, MaxPlayers=1 },
            new DeviceTypeDefinition { Id=3, DeviceTypeInt=3, Name="PlayStation 5", HasClient=false, BadgeColor="#241046", TextColor="#C77DFF", SortOrder=3, IsBuiltIn=true, MinPlayers=1, MaxPlayers=4 },
        };
    }
}

namespace Rennetor.Shared.Models
{
    public class Employee
    {
        public int Id { get; set; }
        public bool IsDeleted { get; set; }
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public bool IsFullAccess { get; set; }
        public bool CanAccessClient { get; set; }
        public bool CanAccessServer { get; set; }
        /// <summary>
        /// New employees default to admin access, while client and server access default to off.
        /// </summary>
        public bool CanAccessAdmin { get; set; } = true;
        public bool CanManageUserGroups { get; set; }
        public bool CanUseClientFree { get; set; }
        public string Permissions { get; set; } = "";
        public string GroupName { get; set; } = "";
        public int? GroupId { get; set; }
        /// <summary>
        /// When a group is assigned, the group's permissions fully replace the employee's own
        /// Permissions, even if the group string is empty.
        /// </summary>
        public string EffectivePermissions(string groupPerms) =>
            GroupId.HasValue ? groupPerms : Permissions;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Both voiding limits default to -1 rather than 0, so a new employee does not start with a
        /// zero cap.
        /// </summary>
        public decimal MaxVoidableSessionAmount { get; set; } = -1m;
        public decimal MaxVoidableProductAmount { get; set; } = -1m;
    }

}

namespace Rennetor.Shared.Models
{
    public class EmployeeGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Permissions { get; set; } = "";
        public bool IsDeleted { get; set; }
        public override string ToString() => Name;
    }

}

namespace Rennetor.Shared.Models
{
    // ── Expense ──────────────────────────────────────────────────────────────────
    public class Expense
    {
        public int Id { get; set; }
        public DateTime ExpenseDate { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Amount { get; set; }
        public bool IsRecurring { get; set; }
        public int? SubmittedByEmployeeId { get; set; }
        public string SubmittedByName { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime? EditedAt { get; set; }
        public string EditedByName { get; set; } = "";
        public bool IsVoided { get; set; }
        public DateTime? VoidedAt { get; set; }
        public string VoidedBy { get; set; } = "";
    }
}

namespace Rennetor.Shared.Models
{
    // ── ExpenseCategory ──────────────────────────────────────────────────────────
    public class ExpenseCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public override string ToString() => Name;
    }
}

namespace Rennetor.Shared.Models
{
    // ──────────────────────────────────────────────────────────────────────────
    // Shared request/response DTOs for the remote file transfer protocol
    // (custom envelope pattern).
    // ──────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Envelope wrapping every file-transfer request and response.
    /// RequestId correlates async responses back to their caller;
    /// Op identifies the operation (e.g. "ListDirRequest", "FileBegin", etc.).
    /// </summary>
    public class FileTransferEnvelope
    {
        /// <summary>GUID that correlates a response back to its request.</summary>
        public string RequestId { get; set; } = "";
        /// <summary>Operation name.</summary>
        public string Op { get; set; } = "";
        /// <summary>JSON-serialised inner payload.</summary>
        public string Payload { get; set; } = "";
    }

    // ── Directory listing ─────────────────────────────────────────────────────

    /// <summary>Request to list the contents of a directory on the client.</summary>
    public class FileTransferListDirRequest
    {
        /// <summary>
        /// The Path is given as seen on the client machine.
        /// </summary>
        public string Path { get; set; } = "";
    }

    /// <summary>A single filesystem entry (file or subdirectory).</summary>
    public class FileTransferEntry
    {
        public string Name { get; set; } = "";
        public bool IsDirectory { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
    }

    /// <summary>Result of a ListDir request — subdirs + files, or an error message.</summary>
    public class FileTransferListDirResult
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Entries stay empty when Error is set.
        /// </summary>
        public List<FileTransferEntry> Entries { get; set; } = new();
        /// <summary>Empty on success; non-empty on access-denied or IO error.</summary>
        public string Error { get; set; } = "";
    }

    /// <summary>Result of a ListDrives request — lists available volumes on the client.</summary>
    public class FileTransferListDrivesResult
    {
        public List<FileTransferDrive> Drives { get; set; } = new();
        /// <summary>
        /// Empty on success, as in the other result types.
        /// </summary>
        public string Error { get; set; } = "";
    }

    /// <summary>Single volume information entry.</summary>
    public class FileTransferDrive
    {
        public string Name { get; set; } = "";  // "C:\"
        public string Label { get; set; } = ""; // "Local Disk"
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
    }

    // ── File operations ───────────────────────────────────────────────────────

    /// <summary>Request to create a new directory.</summary>
    public class FileTransferMkdirRequest
    {
        public string ParentPath { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>Request to rename a file or directory.</summary>
    public class FileTransferRenameRequest
    {
        public string Path { get; set; } = "";
        public string NewName { get; set; } = "";
    }

    /// <summary>Request to delete one or more files or directories.</summary>
    public class FileTransferDeleteRequest
    {
        /// <summary>
        /// Several paths can be sent in one request, and each is handled by the receiver.
        /// </summary>
        public List<string> Paths { get; set; } = new();
    }

    /// <summary>Generic success-or-error result for non-list file operations.</summary>
    public class FileTransferOpResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }

    // ── File transfer (multi-file chunked) ────────────────────────────────────

    /// <summary>
    /// GET request — server asks client to stream one or more paths (files and/or
    /// directories) back. Client responds with FileBegin + FileChunk* + FileComplete
    /// for each file found, then a final BatchComplete.
    /// </summary>
    public class FileTransferGetRequest
    {
        public List<string> Paths { get; set; } = new();
        /// <summary>
        /// When false, only the listed paths are sent, not the contents of subdirectories.
        /// </summary>
        public bool Recursive { get; set; }
    }

    /// <summary>
    /// Opens a per-file stream within a batch.
    /// Server uses FileId (a transient GUID) to know which chunks belong to this file.
    /// RelPath is the path relative to the transfer root (used to reconstruct the tree).
    /// </summary>
    public class FileTransferFileBegin
    {
        /// <summary>Overall batch ID — same for all files in one request.</summary>
        public string BatchId { get; set; } = "";
        /// <summary>Transient ID for this specific file's chunks.</summary>
        public string FileId { get; set; } = "";
        /// <summary>
        /// Relative to the transfer root so the receiver can rebuild the folder tree under BaseDir.
        /// </summary>
        public string RelPath { get; set; } = "";
        public long TotalSize { get; set; }
        /// <summary>SHA-256 hex string of the complete file. Empty = skip verification.</summary>
        public string Checksum { get; set; } = "";
        /// <summary>
        /// Base directory on the receiving machine where this file should be saved.
        /// Empty = receiver falls back to its own configured save directory.
        /// </summary>
        public string BaseDir { get; set; } = "";
    }

    /// <summary>
    /// A single Base64-encoded chunk of a file within a batch.
    /// </summary>
    public class FileTransferFileChunk
    {
        public string BatchId { get; set; } = "";
        public string FileId { get; set; } = "";
        /// <summary>
        /// ChunkIndex counts within a single FileId. Chunks are reassembled per file, not per
        /// batch.
        /// </summary>
        public int ChunkIndex { get; set; }
        /// <summary>
        /// Repeated on every chunk, so the receiver can tell when a file's data is complete without
        /// tracking the FileBegin.
        /// </summary>
        public int TotalChunks { get; set; }
        /// <summary>
        /// Base64 makes the binary data about one third larger. For example, a 3-byte chunk becomes
        /// 4 characters.
        /// </summary>
        public string Data { get; set; } = "";   // Base64
    }

    /// <summary>Per-file completion status within a batch.</summary>
    public class FileTransferFileComplete
    {
        public string BatchId { get; set; } = "";
        public string FileId { get; set; } = "";
        public string RelPath { get; set; } = "";
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Sent once ALL files in the batch are done.
    /// TotalFiles == 0 means the path did not exist on the sender.
    /// </summary>
    public class FileTransferBatchComplete
    {
        public string BatchId { get; set; } = "";
        public int TotalFiles { get; set; }
        /// <summary>
        /// Succeeded plus Failed is expected to match TotalFiles, and Errors holds the messages for
        /// the failures.
        /// </summary>
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public List<string> Errors { get; set; } = new();
    }

    /// <summary>Request to cancel an in-progress batch. Sent in either direction.</summary>
    public class FileTransferCancel
    {
        /// <summary>
        /// Identifies the whole batch, so cancelling stops every file in it rather than a single
        /// FileId.
        /// </summary>
        public string BatchId { get; set; } = "";
    }
}

namespace Rennetor.Shared.Models
{
    /// <summary>Raw data for a financial report.</summary>
    public class FinancialReportPayload
    {
        public List<Session> Sessions { get; set; } = new();
        public List<ActivityLog> BalanceTransactions { get; set; } = new();
        public List<SessionProduct> StandaloneProducts { get; set; } = new();
        public List<MemberTimeCredit> TimeCredits { get; set; } = new();
        public List<MemberOffer> Offers { get; set; } = new();
        public List<Expense> Expenses { get; set; } = new();
    }
}

namespace Rennetor.Shared.Models
{
    /// <summary>
    /// One financial transaction.
    /// Each row is one payment event: session payment, refund, session add-on,
    /// time credit payment, standalone product sale, etc.
    /// </summary>
    public class FinancialTransaction
    {
        public int Id { get; set; }

        /// <summary>FK to UserSessions. Null for time-credit / standalone-product rows.</summary>
        public int? SessionId { get; set; }

        /// <summary>FK to Members. Null for walk-in / guest transactions.</summary>
        public int? MemberId { get; set; }
        public string MemberName { get; set; } = string.Empty;

        public int ComputerNumber { get; set; }

        /// <summary>Total money value of this transaction (session time + products).</summary>
        public decimal TotalAmount { get; set; }

        /// <summary>Sum of product line totals (subset of TotalAmount).</summary>
        public decimal ProductsCost { get; set; }

        /// <summary>Amount of TotalAmount actually paid. 0 = unpaid, TotalAmount = fully paid, between = partial.</summary>
        public decimal TotalPaid { get; set; }

        public PaymentType PaymentMethod { get; set; }

        /// <summary>IsPaid is true when full amount received.</summary>
        public bool IsPaid { get; set; }

        public bool IsVoid { get; set; }

        public int? EmployeeId { get; set; }
        public string EmployeeName { get; set; } = string.Empty;

        /// <summary>
        /// Local time is captured when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime DateTimeAdded { get; set; } = DateTime.Now;
        public DateTime? DateTimePaid { get; set; }

        public string? Note { get; set; }
    }
}

namespace Rennetor.Shared.Models
{
    public class GameWishInfo
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public string MemberName { get; set; } = "";
        public string GameName { get; set; } = "";
        public string? Notes { get; set; }
        /// <summary>
        /// Status is free text defaulting to "Pending", so comparisons must match its exact
        /// spelling.
        /// </summary>
        public string Status { get; set; } = "Pending";
        public DateTime RequestedAt { get; set; }
    }
}

namespace Rennetor.Shared.Models
{
    // ── Leaderboard shared models ─────────────────────────────────────────────
    public class LeaderboardEntry
    {
        public int    Rank        { get; set; }
        public string DisplayName { get; set; } = "";
        public int    MemberId    { get; set; }
        /// <summary>
        /// Playtime is counted in seconds. For example, 2 hours is 7200.
        /// </summary>
        public long   TotalSeconds { get; set; }
    }

    public class LeaderboardGame
    {
        public int    Id   { get; set; }
        public string Name { get; set; } = "";
        public override string ToString() => Name;
    }

    public class LeaderboardPayload
    {
        public LeaderboardPeriod            Period   { get; set; }
        /// <summary>
        /// AppId is nullable; when null, no single game is selected.
        /// </summary>
        public int?                         AppId    { get; set; }
        public List<LeaderboardEntry>       Entries  { get; set; } = new();
        public List<LeaderboardGame>        Games    { get; set; } = new();
    }
}

namespace Rennetor.Shared.Models
{
    public class LocaleInfo
    {
        public string Code   { get; set; } = "en";   // "en", "fa", "ar"
        public string Name   { get; set; } = "";
        public string NativeName { get; set; } = "";
        public bool   IsRTL  { get; set; }            // fa/ar = true
        public string CultureName { get; set; } = "en-US"; // for CalendarHelper
        /// <summary>
        /// Combines both names. For example, Persian gives "Persian (فارسی)".
        /// </summary>
        public string DisplayName => Name + " (" + NativeName + ")";
        public override string ToString() => DisplayName;
    }

    /// <summary>First-class registry of supported UI languages.</summary>
    public static class LocaleCatalog
    {
        /// <summary>
        /// Code is compared with ==, so stored codes must match these lowercase values exactly.
        /// </summary>
        public static readonly LocaleInfo[] All = new[]
        {
            new LocaleInfo { Code = "en", Name = "English", NativeName = "English",  IsRTL = false, CultureName = "en-US" },
            new LocaleInfo { Code = "fa", Name = "Persian", NativeName = "فارسی",    IsRTL = true,  CultureName = "fa-IR"  },
            new LocaleInfo { Code = "ar", Name = "Arabic",   NativeName = "العربية",  IsRTL = true,  CultureName = "ar"     },
        };
        public static LocaleInfo Get(string code)
            => All.FirstOrDefault(l => l.Code == code) ?? All[0];
        public static bool IsValidCode(string code)
            => !string.IsNullOrEmpty(code) && All.Any(l => l.Code == code);
    }
}

namespace Rennetor.Shared.Models
{
    public class Member
    {
        // ── Identity ──────────────────────────────────────────────────────────
        public int Id { get; set; }

        // ── Account ───────────────────────────────────────────────────────────
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;

        // ── Profile ───────────────────────────────────────────────────────────
        public string FullName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;

        // ── Group ─────────────────────────────────────────────────────────────
        public int UserGroupId { get; set; } = 1;
        public string UserGroupName { get; set; } = string.Empty;

        // ── Balance ───────────────────────────────────────────────────────────
        public decimal Balance { get; set; }
        public decimal TotalSpent { get; set; }

        // ── Accounting ────────────────────────────────────────────────────────
        public decimal MaxDebt { get; set; }
        /// <summary>
        /// Sums all three balances. For example, Balance 50, BonusBalance 10 and TimeBalance 5 give
        /// 65.
        /// </summary>
        public decimal TotalBalance => Balance + BonusBalance + TimeBalance;

        // ── Status ────────────────────────────────────────────────────────────
        public bool IsLocked { get; set; }
        public bool IsGuest { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsFirstLogin { get; set; }
        public bool NeedsPasswordReset { get; set; }
        public bool NeedsProfileUpdate { get; set; }
        public bool HasNotes { get; set; }

        // ── Timestamps ────────────────────────────────────────────────────────
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? LastLogin { get; set; }

        // ── Session stats ─────────────────────────────────────────────────────
        public int TotalMinutesUsed { get; set; }

        // ── Extended fields ───────────────────────────────────────────────────
        public decimal BonusBalance { get; set; }
        public decimal TimeBalance { get; set; }
        /// <summary>
        /// -1 is the sentinel for no debt limit. Any other value, including 0, is treated as a
        /// finite limit.
        /// </summary>
        public bool IsUnlimitedDebt => MaxDebt == -1;
        public int MouseSpeed { get; set; } = 10;
        public string Notes { get; set; } = string.Empty;
        public string? BirthDate { get; set; }
        public bool LeaderboardOptOut { get; set; }
        public string? AccentColor { get; set; }
        public bool RulesAccepted { get; set; }

        // ── Display properties ────────────────────────────────────────────────
        /// <summary>Outstanding debt.</summary>
        public decimal Outstanding { get; set; }

        /// <summary>What to show in the header/UI balance field:
        /// the outstanding amount when there is one, otherwise the total balance.</summary>
        public decimal OutstandingDisplay => Outstanding > 0 ? Outstanding : TotalBalance;

        /// <summary>Whether to show negative styling.</summary>
        public bool OutstandingIsNegative => Outstanding > 0 || TotalBalance < 0;

        /// <summary>Set after successful logout: which computer the session was on.</summary>
        public string? LastLogoutDeviceName { get; set; }

        /// <summary>Set after successful logout: when it happened (for equal-outstanding tiebreaking).</summary>
        public DateTime? LastLogoutTime { get; set; }

        /// <summary>Shown in DeviceInfoBlock Username label after logout.</summary>
        public string DeviceLabel => LastLogoutDeviceName ?? "Moved";

        /// <summary>Set after successful transfer: true while logout click is active on new device.</summary>
        public bool HasPendingLogout { get; set; }

        public bool HasOutstandingDebt => Outstanding > 0;
        /// <summary>
        /// Only guest accounts with positive debt qualify. A registered member's debt is not
        /// treated as transferable here.
        /// </summary>
        public bool IsTransferableGuestDebt => IsGuest && Outstanding > 0;

        // ── Last session resume (from LastSession() stored function) ─────────────
        // All are NULL in the result when the member has no Prepaid/TimeCredit history.
        public int? LastSessionId { get; set; }
        /// <summary>
        /// These are non-nullable, so a member with no history reads 0 here, not null. Check
        /// LastSessionType before using them.
        /// </summary>
        public int LastSessionComputerNumber { get; set; }
        public SessionType? LastSessionType { get; set; }
        public int LastSessionRemainingSeconds { get; set; }

        /// <summary>True only when the last session was prepaid with time remaining
        /// and the time-credit has NOT already been used (avoids double time).</summary>
        public bool CanResumeSession =>
            LastSessionType == SessionType.Prepaid &&
            LastSessionRemainingSeconds > 0 &&
            !LastSessionTimeCreditResolved;

        /// <summary>Set by LastSession() SQL function when that prepaid session
        /// already generated a TimeCredit row.  Prevents offering to resume
        /// a session whose time credit has been consumed.</summary>
        public bool LastSessionTimeCreditResolved { get; set; }
    }
}

namespace Rennetor.Shared.Models
{
    // ────────────────────────────────────────────────────────────────────────
    // MemberNote — individual note entries for a member
    // ────────────────────────────────────────────────────────────────────────
    public class MemberNote
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public int? CreatedByEmployeeId { get; set; }
        public string Note { get; set; } = string.Empty;
        public string CreatedByName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}

namespace Rennetor.Shared.Models
{
    // ── MemberTimeCredit ──────────────────────────────────────────────────────
    // One row = one time block sold.
    // Multiple rows can be partially paid until fully settled.
    public class MemberTimeCredit
    {
        public int Id { get; set; }
        public int MemberId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// AmountUsed is kept alongside Amount, so a credit can be partly consumed.
        /// </summary>
        public decimal AmountUsed { get; set; }          // how much has been applied from balance
        public bool IsPaid { get; set; }
        public DateTime AddedAt { get; set; }      // when credit created
        public DateTime? PaidAt { get; set; }           // when IsPaid=1
        public bool IsVoided { get; set; }
        public DateTime? VoidedAt { get; set; }
        public int? PaymentMethodId { get; set; }
        public int? UserSessionId { get; set; }          // FK to UserSessions — which session this was sold in
        public decimal BalanceDeducted { get; set; }
        public decimal BonusDeducted { get; set; }
        public decimal TimeBalanceDeducted { get; set; }
        public string MarkedAsPaidBy { get; set; } = "";
        public string VoidedBy { get; set; } = "";
        public string Notes { get; set; } = "";
        public string PaymentMethodName { get; set; } = "";
        public string BankAccountName { get; set; } = "";
        public string AddedByName { get; set; } = "";
        public string MemberUsername { get; set; } = "";
        /// <summary>
        /// Remaining is not clamped. Amount 100 with AmountUsed 40 gives 60, and overuse would give
        /// a negative value.
        /// </summary>
        public decimal AmountRemaining => Amount - AmountUsed;
    }
}

namespace Rennetor.Shared.Models
{
    //  One row of a member's transaction history.
    public class MemberTransactionItem
    {
        public DateTime Date { get; set; }
        public string Type { get; set; } = "";
        public string Description { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public bool IsPaid { get; set; } = true;
        public string PaymentStatus { get; set; } = "";
    }
}

namespace Rennetor.Shared.Models
{
    // ── MilestoneItemInfo ───────────────────────────────────────────────────
    public class MilestoneItemInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Metric { get; set; } = "";
        public decimal Threshold { get; set; }
        public decimal CurrentValue { get; set; }
        public bool IsEarned { get; set; }
        public bool IsRepeatable { get; set; }
        public int AwardCount { get; set; }
    }
}

namespace Rennetor.Shared.Models
{
    // ── MilestoneProgressInfo ─────────────────────────────────────────────────
    public class MilestoneProgressInfo
    {
        public List<MilestoneItemInfo> Milestones { get; set; } = new();
        public decimal TotalSpent { get; set; }
        public long TotalMinutes { get; set; }
        public int MilestonesEarned { get; set; }
    }
}

namespace Rennetor.Shared.Models
{
    /// <summary>
    /// A single news / announcement item for member and admin display.
    /// </summary>
    public class NewsItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Stored as text, so ordering and comparison by this field are string-based unless it is
        /// parsed first.
        /// </summary>
        public string CreatedAt { get; set; } = "";
        public string? ExpiresAt { get; set; }

        /// <summary>Creation date formatted for compact hub display.</summary>
        public string ShortDate
        {
            get
            {
                // CreatedAt is a string. Parsing uses the invariant culture and keeps the Kind
                // from any offset or Z suffix, and an unparsable value is returned unchanged.
                if (!DateTime.TryParse(CreatedAt,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var dt)) return CreatedAt;
                // Formatting goes through CalendarHelper, so the shown date follows its calendar
                // handling rather than plain DateTime formatting.
                return CalendarHelper.Format(dt, "yy");
            }
        }
    }
}

namespace Rennetor.Shared.Models
{
    public class OfferPackage
    {
        // ── Identity ──────────────────────────────────────────────────────────
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        // ── Type ──────────────────────────────────────────────────────────────
        public OfferType Type { get; set; }

        // ── Scope ─────────────────────────────────────────────────────────────
        public bool AppliesToSessions { get; set; } = true;
        public bool AppliesToProducts { get; set; }
        public bool CashbackBonusAppliesToSessions { get; set; } = true;
        public bool CashbackBonusAppliesToProducts { get; set; }

        // ── Amount value ──────────────────────────────────────────────────────
        public decimal AmountValue { get; set; }

        // ── Percent value ─────────────────────────────────────────────────────
        public decimal PercentValue { get; set; }

        // ── Rules ─────────────────────────────────────────────────────────────
        public bool IsStackable { get; set; }
        /// <summary>
        /// New offers start at priority 50.
        /// </summary>
        public int Priority { get; set; } = 50;

        // ── Limits ────────────────────────────────────────────────────────────
        public int MaxSoldCount { get; set; }
        public int SoldCount { get; set; }
        /// <summary>
        /// 0 is the default for MaxDays, as with the other limits left unset.
        /// </summary>
        public int MaxDays { get; set; } = 0;

        // ── Date / Time ───────────────────────────────────────────────────────
        public bool AllowDynamicStartDate { get; set; }
        public bool AllowDynamicEndDate { get; set; }
        public string? AvailableFrom { get; set; }
        public string? AvailableTo { get; set; }

        // ── Special flags ─────────────────────────────────────────────────────
        public bool IsBirthdayOffer { get; set; }
        public RecurringInterval RecurringInterval { get; set; }
        public bool AllowPayLater { get; set; }

        // ── Additional fields ─────────────────────────────────────────────────
        public decimal Price { get; set; }
        public decimal MaxCoverAmount { get; set; }

        // ── Device type restriction ───────────────────────────────────────────
        /// <summary>
        /// Comma-separated device type names this offer applies to.
        /// e.g. "Low End" or "Low End,Mid Range"
        /// </summary>
        public string DeviceTypeRestriction { get; set; } = "";

        // ── Status ────────────────────────────────────────────────────────────
        public bool IsActive { get; set; } = true;
        public string CreatedAt { get; set; } = "";

        /// <summary>
        /// Used when an offer is shown directly in lists or ComboBoxes.
        /// </summary>
        public override string ToString() => Name;
    }
}
