using System;

namespace Rennetor.Server.Services;

/// <summary>
/// Decides whether an admin may modify/cancel an existing reservation once its
/// scheduled start time has passed. A reservation that has already started or
/// finished can no longer be edited, but may still be cancelled (this releases an
/// unused hold and is always allowed).
/// </summary>
public static class BookingMutationPolicy
{
    /// <summary>
    /// Shown when an edit is refused; cancelling is never refused by IsAllowed, so the cancel
    /// message is only a fallback.
    /// </summary>
    public const string EditRestrictionMessage =
        "This booking has already started — it can no longer be edited. You can still cancel it.";
    public const string CancelRestrictionMessage =
        "This booking cannot be cancelled.";

    public static string RestrictionMessageFor(BookingMutationAction action) =>
        action == BookingMutationAction.Cancel ? CancelRestrictionMessage : EditRestrictionMessage;

    /// <summary>
    /// True when <paramref name="action"/> is permitted for a booking starting at
    /// <paramref name="bookingStart"/>, given the current time <paramref name="now"/>.
    /// Editing is only allowed before the booking start; cancelling is always allowed.
    /// </summary>
    public static bool IsAllowed(BookingMutationAction action, DateTime bookingStart, DateTime now) =>
        action == BookingMutationAction.Cancel || now < bookingStart;
}
