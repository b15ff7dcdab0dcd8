namespace Rennetor.Server.Services;

/// <summary>A member balance reply to the PC, under the key the other balance reply uses.</summary>
public record NumberResponse<T>(T Balance);
