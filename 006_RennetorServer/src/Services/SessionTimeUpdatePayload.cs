namespace Rennetor.Server.Services;

/// <summary>Remaining and elapsed session seconds for the PC, keyed like the session tick's time update.</summary>
public record SessionTimeUpdatePayload(int TimeRemainingSeconds, int ElapsedSeconds);
