namespace Rennetor.Server.Services;

/// <summary>A PC number sent to the Admin, under the key it reads.</summary>
public record ValueMessage<T>(T ComputerNumber);
