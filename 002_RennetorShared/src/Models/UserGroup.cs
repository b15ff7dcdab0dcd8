/*
 * Holds a member group's settings: the session limit, session and product discount percentages,
 * the offer cap and display flags. Only DisallowedDeviceTypes raises PropertyChanged when it is
 * set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rennetor.Shared.Models;

public class UserGroup : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// CallerMemberName supplies the property name, so the setter calls Notify with no argument.
	/// </summary>
	private void Notify([CallerMemberName] string? p = null) =>
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

	public int Id { get; set; }
	public string Name { get; set; } = string.Empty;
	/// <summary>
	/// MaxSimultaneousSessions and MaxActiveOffers both start at 1 on a newly constructed group.
	/// </summary>
	public int MaxSimultaneousSessions { get; set; } = 1;

	public int SessionDiscountPercent { get; set; }
	public int ProductDiscountPercent { get; set; }
	public int MaxActiveOffers { get; set; } = 1;
	private string _disallowedDeviceTypes = "";
	public string DisallowedDeviceTypes
	{
		get => _disallowedDeviceTypes;
		set { _disallowedDeviceTypes = value; Notify(); }
	}

	public bool ExcludeFromMilestones { get; set; }
	public bool HideLogoutButton { get; set; }
	public bool IsDefault { get; set; }
	public bool IsSystem { get; set; }
	/// <summary>
	/// Returns Name, so a group rendered as text shows its name.
	/// </summary>
	public override string ToString() => Name;
}
