/*
 * Holds one per-member file, directory or registry entry. The File / Directory fields and the
 * KeyPath/ValueName pair sit side by side, and Type says which kind the entry is. Name, IsActive
 * and Type raise PropertyChanged so bound views refresh. The two display strings are derived from
 * them and skipped by Newtonsoft.Json.
 */
namespace Rennetor.Shared.Models;

using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// A file/directory or registry entry that is kept per member and synced at login/logout.
/// </summary>
public class PersonalFileConfig : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call Notify() bare and
    /// pass a name only for derived properties.
    /// </summary>
    private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Id and all the auto-properties further down raise no PropertyChanged, so views bound to them
    /// do not refresh after an in-place edit.
    /// </summary>
    public int Id { get; set; }
    private string _name = "";
    public string Name { get => _name; set { _name = value; Notify(); } }
    private bool _isActive = true;
    /// <summary>
    /// StatusDisplay is computed from IsActive, so its change is raised too; without it a bound
    /// status column would keep the old text.
    /// </summary>
    public bool IsActive { get => _isActive; set { _isActive = value; Notify(); Notify(nameof(StatusDisplay)); } }
    private PersonalFileType _type;
    public PersonalFileType Type { get => _type; set { _type = value; Notify(); Notify(nameof(TypeDisplay)); } }

    [Newtonsoft.Json.JsonIgnore]
    public string TypeDisplay => Type == PersonalFileType.Registry ? "Registry" : "File / Directory";

    [Newtonsoft.Json.JsonIgnore]
    public string StatusDisplay => IsActive ? "Active" : "Inactive";

    // ── File / Directory ─────────────────────────────────────────────────
    public string Directory           { get; set; } = "";
    public bool   SyncEverything      { get; set; } = true;
    public string IncludeFiles        { get; set; } = "*";
    public string IncludeFolders      { get; set; } = "";
    public string ExcludeFiles        { get; set; } = "";
    public bool   IncludeSubfolders   { get; set; } = true;
    public bool   DeleteLocalAtLogout { get; set; } = true;
    public string GuestDefaultPath    { get; set; } = "";

    // ── Registry ─────────────────────────────────────────────────────────
    public string KeyPath             { get; set; } = "";
    public string ValueName           { get; set; } = "";

    public int    MaxSizeMb           { get; set; } = 16;
}
