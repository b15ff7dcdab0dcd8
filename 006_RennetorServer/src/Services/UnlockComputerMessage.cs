namespace Rennetor.Server.Services;

/// <summary>Unlocks a PC; the payload has no fields.</summary>
public record UnlockComputerMessage;
