using Rennetor.Shared.Models;

namespace Rennetor.Shared.Constants;

/// <summary>Permission keys the server checks for admin actions.</summary>
public static class AdminPermissions
{
    /// <summary>Voiding a session (with a reason) is a financial correction.</summary>
    public const string VoidWithReason = PermissionKey.AdminEditFinancial;
}
