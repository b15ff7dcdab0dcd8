/*
 * Handles an admin's booking edit: it parses the old id and new booking from JSON, rejects unknown
 * ids or edits the mutation policy forbids, saves the new booking with the original creation
 * fields carried over, then logs the changed fields and replies with success.
 */
using System.Net.Sockets;
using Rennetor.Shared.Network;
using Rennetor.Shared.Helpers;
using Rennetor.Server.Data;
using Newtonsoft.Json;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleEditBooking(ConnectedClient admin, NetworkMessage msg)
    {
        var raw = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
        int oldId = (int)raw.OldBookingId;
        // NewBooking is turned back into a JSON string with ToString so it can be deserialized
        // into the typed Booking model.
        var booking = JsonConvert.DeserializeObject<Shared.Models.Booking>(raw.NewBooking.ToString())!;
        string editor = admin.Employee?.Username ?? "";

        var old = _db.GetBookings(false).FirstOrDefault(b => b.Id == oldId);
        if (old == null) { await SendError(admin, "Booking not found"); return; }

        // The check uses the stored booking's start time, so the new start time in the request
        // plays no part in whether the edit is allowed.
        if (!BookingMutationPolicy.IsAllowed(
            BookingMutationAction.Edit, old.StartTime, DateTime.Now))
        {
            await SendError(admin, BookingMutationPolicy.RestrictionMessageFor(BookingMutationAction.Edit));
            return;
        }

        // Preserve the original creator
        booking.Id = oldId;
        booking.CreatedByEmployeeId = old.CreatedByEmployeeId;
        booking.CreatedByName = old.CreatedByName;
        booking.CreatedAt = old.CreatedAt;
        booking.EditedByName = editor;
        booking.EditedAt = DateTime.Now;
        _db.UpdateBooking(booking);

        // Build a short "what changed" summary for the audit log
        var changes = new List<string>();
        if (old.CustomerName != booking.CustomerName) changes.Add($"Name: '{old.CustomerName}'→'{booking.CustomerName}'");
        // Times print only as HH:mm, so a change of date alone still adds an entry, but both sides
        // look identical.
        if (old.StartTime != booking.StartTime) changes.Add($"Start: {old.StartTime:HH:mm}→{booking.StartTime:HH:mm}");
        if (old.EndTime != booking.EndTime) changes.Add($"End: {old.EndTime:HH:mm}→{booking.EndTime:HH:mm}");
        if (old.AmountPaid != booking.AmountPaid) changes.Add($"Paid: {MoneyFormatter.Format(old.AmountPaid, LoadCurrency())}→{MoneyFormatter.Format(booking.AmountPaid, LoadCurrency())}");
        // Only name, times and amount paid are compared; edits to any other field produce the "no
        // field changes" text.
        string detail = changes.Count > 0 ? $"Edited by {editor}: " + string.Join(", ", changes) : $"Edited by {editor} (no field changes)";
        _db.AddBookingLog(oldId, editor, "edited", detail);

        await SendOk(admin, $"Booking for '{booking.CustomerName}' updated");
    }
}
