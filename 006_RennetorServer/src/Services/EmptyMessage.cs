namespace Rennetor.Server.Services;

/// <summary>A payload with no fields; it is sent as {}.</summary>
public record EmptyMessage;
