namespace Rennetor.Server.Services;

/// <summary>Locks a PC; Reason is "locked", "reserved" or "outoforder", as in the single lock command.</summary>
public record LockComputerMessage(string Reason);
