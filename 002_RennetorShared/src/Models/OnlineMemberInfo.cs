namespace Rennetor.Shared.Models;

/// <summary>
/// Summary of a member currently logged in on a computer.
/// </summary>
public class OnlineMemberInfo
{
    /// <summary>
    /// ComputerName and ComputerNumber both identify the machine; AppName stays null when no app is
    /// being reported.
    /// </summary>
    public string  ComputerName    { get; set; } = "";
    public int     ComputerNumber  { get; set; }
    public string  MemberName      { get; set; } = "";
    public string  SessionType     { get; set; } = "";
    public string? AppName         { get; set; }
}
