namespace Rennetor.Shared.Constants;

/// <summary>Action names written to ActivityLogs.Action.</summary>
public static class ActivityActions
{
    public const string PaymentRemoved = "payment_removed";
    public const string SessionVoided  = "session_voided";
}
