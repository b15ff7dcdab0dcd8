namespace Rennetor.Server.Services;

/// <summary>A message or "__CMD__" command to a PC, under the key the Admin sends it with.</summary>
public record AdminMessage(string Message);
