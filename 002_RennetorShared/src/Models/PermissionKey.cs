/*
 * Permission keys are area-prefixed strings (server:, admin:, offers:, client:) that are stored
 * and sent as one comma-separated list. Has reads that list by splitting on commas, trimming each
 * entry and comparing without regard to case. HasAccess adds the rule that an empty list means
 * full access. Add and Remove return an edited copy of the list string and change nothing in
 * place, so callers must keep the returned value.
 */
namespace Rennetor.Shared.Models;

/// <summary>
/// Granular permission keys embedded in LoginResponse.Permissions.
/// A null/empty permission string means FullAccess (no restrictions).
/// </summary>
public static class PermissionKey
{
    // ── Server Manager — nav panels ──────────────────────────────────────────
    public const string ServerDashboard    = "server:dashboard";
    /// <summary>
    /// Only the string values matter once a list is stored. A constant can be renamed freely, but
    /// changing its value stops it matching lists already saved with the old value.
    /// </summary>
    public const string ServerDevices      = "server:devices";
    public const string ServerDeviceTypes  = "server:devicetypes";
    public const string ServerProducts     = "server:products";
    public const string ServerProductCats  = "server:productcats";
    public const string ServerEmployees    = "server:employees";
    public const string ServerUserGroups   = "server:usergroups";
    public const string ServerApps         = "server:apps";
    public const string ServerAppCats      = "server:appcats";
    public const string ServerSettings     = "server:settings";
    public const string ServerPaymentMethods = "server:paymentmethods";
    public const string ServerStockControl = "server:stockcontrol";
    public const string ServerAdjustStock  = "server:adjuststock";
    public const string ServerOffers         = "server:offers";
    public const string ServerNews           = "server:news";
    public const string ServerAdminDevices   = "server:admindevices";
    public const string ServerSecurityProfiles = "server:securityprofiles";
    public const string ServerPricing        = "server:pricing";
    public const string ServerEmployeeGroups = "server:employeegroups";
    public const string ServerAppearance     = "server:appearance";
    public const string ServerClientSettings = "server:clientsettings";
    public const string ServerFinancialSettings = "server:financialsettings";
    public const string ServerDbCleanup      = "server:dbcleanup";
    public const string ServerPersonalFiles  = "server:personalfiles";

    // ── Admin Panel — nav ────────────────────────────────────────────────────
    public const string AdminDashboard   = "admin:dashboard";
    public const string AdminMembers     = "admin:members";
    public const string AdminBookings    = "admin:bookings";
    public const string AdminTraffic     = "admin:traffic";
    public const string AdminRequests    = "admin:requests";
    public const string AdminDebts       = "admin:debts";
    public const string AdminLogs        = "admin:logs";
    public const string AdminReports     = "admin:reports";
    public const string AdminSettings    = "admin:settings";

    // ── Admin — computer actions ─────────────────────────────────────────────
    public const string AdminViewFinancials   = "admin:financials";
    /// <summary>
    /// The stored value is admin:editmember even though the constant name says member financials,
    /// and checks compare values, not names.
    /// </summary>
    public const string AdminEditMemberFinancials = "admin:editmember";
    public const string AdminChangeUserGroup    = "admin:changeusergroup";
    public const string AdminScreenshot        = "admin:screenshot";
    public const string AdminRemoteAccess      = "admin:remoteaccess";
    public const string AdminFileTransfer      = "admin:filetransfer";
    public const string AdminResetPassword     = "admin:resetpassword";
    public const string AdminChangeUsername     = "admin:changeusername";
    public const string AdminDeleteMember       = "admin:deletemember";
    public const string AdminChangeCreditLimit  = "admin:changecreditlimit";
    public const string AdminDeleteBooking      = "admin:deletebooking";
    public const string AdminLockComputer      = "admin:lockcomputer";
    public const string AdminReserveComputer   = "admin:reservecomputer";
    public const string AdminMarkOutOfOrder    = "admin:markoutoforder";
    public const string AdminClearNotes        = "admin:clearnotes";
    public const string AdminSetVolume         = "admin:setvolume";
    public const string AdminVoiceChat         = "admin:voicechat";
    public const string AdminSendMessage       = "admin:sendmessage";
    public const string AdminDisallowLogout    = "admin:disallowlogout";
    public const string AdminTransferDebt       = "admin:transferdebt";
    public const string AdminExportLogs         = "admin:exportactivitylogs";
    public const string AdminExportUsers        = "admin:exportusers";
    /// <summary>
    /// This key is separate from AdminViewFinancials (admin:financials) and
    /// AdminEditMemberFinancials (admin:editmember), and each is checked on its own.
    /// </summary>
    public const string AdminEditFinancial      = "admin:editfinancial";      // General Setting > Edit
    public const string AdminViewExpenses       = "admin:viewexpenses";
    public const string AdminSubmitExpenses     = "admin:submitexpenses";
    public const string AdminEditExpenses       = "admin:editexpenses";
    public const string AdminDeleteExpenses     = "admin:deleteexpenses";
    public const string AdminRollbackTimer      = "admin:rollbacktimer";

    // ── Rennetor — granular offer permissions ────────────────────────────────
    /// <summary>Can assign one-time or subscription offers to members.</summary>
    public const string OffersAssign        = "offers:assign";
    /// <summary>Can fully void an offer.</summary>
    public const string OffersVoid          = "offers:void";
    /// <summary>Can partially refund an offer (pay back a portion of remaining balance).</summary>
    public const string OffersVoidPartial   = "offers:void_partial";
    /// <summary>Can approve or edit gift requests (e.g. change package before approving).</summary>
    public const string OffersGiftApprove   = "offers:gift_approve";


    // ── Rennetor ─────────────────────────────────────────────────────────────
    public const string ClientSecretPanel  = "client:secretpanel";
    public const string ClientPower        = "client:power";
    public const string ClientTaskMgr      = "client:taskmgr";
    public const string ClientAdminMode    = "client:adminmode";
    public const string ClientResetConfig  = "client:resetconfig";
    public const string ClientClose        = "client:close";
    public const string ClientSession      = "client:session";
    public const string ClientSettings     = "client:settings";

    // ── Helpers ──────────────────────────────────────────────────────────────

    public static bool Has(string? permissions, string key)
    {
        // Unlike HasAccess, an empty or null list grants nothing here, so Has answers only whether
        // the key is literally listed.
        if (string.IsNullOrEmpty(permissions)) return false;
        // Empty entries from doubled commas are dropped and each entry is trimmed, so
        // "server:devices, admin:logs" with key ADMIN:LOGS yields true.
        return permissions.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Any(p => p.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true when permissions is null/empty (FullAccess) OR key is present.
    /// </summary>
    public static bool HasAccess(string? permissions, string key)
    {
        // Null or empty means FullAccess, so every key passes; any non-empty list switches to
        // explicit matching through Has.
        if (string.IsNullOrEmpty(permissions)) return true;
        return Has(permissions, key);
    }

    public static string Add(string? permissions, string key)
    {
        // The key is already present (ignoring case), so the list comes back unchanged.
        // permissions cannot be null here because Has returned true.
        if (Has(permissions, key)) return permissions ?? key;
        // Adding to an empty list yields just the key, so a list that HasAccess treated as full
        // access becomes one allowing only that key. Otherwise "a:b" plus "c:d" gives "a:b,c:d".
        return string.IsNullOrEmpty(permissions) ? key : $"{permissions},{key}";
    }

    public static string? Remove(string? permissions, string key)
    {
        // Null and empty are returned as they are, which leaves full access unchanged.
        if (string.IsNullOrEmpty(permissions)) return permissions;
        // Matching trims and ignores case, but kept entries are not trimmed, so any surrounding
        // spaces stay in the rejoined string.
        var parts = permissions.Split(',', StringSplitOptions.RemoveEmptyEntries)
                               .Where(p => !p.Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        // Empty entries are already gone after the split, so "a:b,,c:d" minus a:b gives "c:d".
        // Removing the last key gives an empty string, which HasAccess treats as full access.
        return string.Join(",", parts);
    }
}
