namespace Rennetor.Shared.Models;

/// <summary>
/// What kind of per-user data a PersonalFiles row snapshots: a filesystem path
/// (shell folders, taskbar/jump lists) or a registry key.
/// </summary>
public enum PersonalFileType
{
	/// <summary>
	/// Filesystem path or registry key snapshot.
	/// </summary>
	FileSystem,
	Registry
}
