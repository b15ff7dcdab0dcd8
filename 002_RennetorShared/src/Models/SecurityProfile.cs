namespace Rennetor.Shared.Models;

/// <summary>
/// Client-side security lockdown profile. One profile can be assigned per user group.
/// The server stores these and pushes them down in LoginResponse.ActiveSecurityProfile.
/// </summary>
public class SecurityProfile
{
    /// <summary>
    /// One profile per user group; the default instance is the all-on profile.
    /// </summary>
    public int    Id              { get; set; }
    public string Name            { get; set; } = "Default";
    /// <summary>True for the built-in OS-default profile that cannot be deleted.</summary>
    public bool   IsDefault       { get; set; }

    // ── Windows policies (registry-based) ────────────────────────────────
    public bool CAD_DisableTaskManager   { get; set; } = true;
    public bool CAD_DisableChangePassword { get; set; } = true;
    public bool CAD_DisableLock          { get; set; } = true;
    public bool CAD_NoWinKeys            { get; set; } = true;
    public bool CAD_NoLogoff             { get; set; } = true;
    public bool CAD_HideFastUserSwitch   { get; set; } = true;
    public bool CAD_HideNetworkUI        { get; set; } = true;
    public bool CAD_BlockAccessibility   { get; set; } = true;

    public bool DisableAutorun          { get; set; } = true;
    public bool DisableRunDialog        { get; set; } = true;
    public bool BlockFileDialogs        { get; set; } = true;
    public bool ClearCookiesOnLogout    { get; set; } = true;

    // ── Process kills ────────────────────────────────────────────────────
    public Dictionary<string, bool> BuiltInKills { get; set; } = DefaultBuiltInKills();
    public List<string>   CustomKills           { get; set; } = new();

    // ── Web Blocking ─────────────────────────────────────────────────────
    public List<string>   WebsiteBlockList { get; set; } = new();

    // ── Logout Re-entry Exceptions ────────────────────────────────────────
    /// <summary>
    /// Process names (no extension, lowercase) that are still allowed to
    /// start after the member has logged out — until the user explicitly clicks Logout.
    /// (e.g. ["powershell", "cmd", "shutdown"])
    /// </summary>
    public List<string> LogoutAllowedApps { get; set; } = new();

    // ── All-On default (used when no explicit profile is assigned) ────────
    public static SecurityProfile AllOn => new()
    {
        Id = 0, Name = "(Default — All On)",
        CAD_DisableTaskManager = true, CAD_DisableChangePassword = true,
        CAD_DisableLock = true, CAD_NoWinKeys = true,
        CAD_NoLogoff = true, CAD_HideFastUserSwitch = true,
        CAD_HideNetworkUI = true, CAD_BlockAccessibility = true,
        DisableAutorun = true, DisableRunDialog = true,
        BlockFileDialogs = true, ClearCookiesOnLogout = true,
        BuiltInKills = DefaultBuiltInKills(),
        CustomKills           = new(),
        WebsiteBlockList      = new(),
        LogoutAllowedApps     = new(),
    };

    /// <summary>
    /// Keys are process names without extensions; a value of true means the process is killed.
    /// </summary>
    public static Dictionary<string, bool> DefaultBuiltInKills() => new()
    {
        ["regedit"] = true, ["cmd"] = true, ["powershell"] = true,
        ["pwsh"] = true, ["mmc"] = true, ["msconfig"] = true,
        ["control"] = true, ["SystemSettings"] = true,
        ["wscript"] = true, ["cscript"] = true,
        ["msedge"] = true, ["chrome"] = true, ["firefox"] = true,
        ["opera"] = true, ["brave"] = true, ["iexplore"] = true,
    };
}
