/*
 * Immutable record of connection settings and optional admin preferences.
 */
namespace Rennetor.Admin.ViewModels;

/// <summary>
/// Only Host, Port and User are required; the rest default as shown.
/// </summary>
internal record AdminConfig(string Host, int Port, string User, int AdminTimeoutMinutes = 0, bool SoundEnabled = true, string AdminDeviceId = "", bool RequestViewAll = false, double? MiniLogoutsLeft = null, double? MiniLogoutsTop = null, bool MiniLogoutsPinned = true);
