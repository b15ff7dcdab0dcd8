// Server/Services/TcpServerService.cs
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;
using Rennetor.Server.Data;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        // ── Session products (live requests for a specific session) ─────
        private async Task HandleGetSessionProducts(ConnectedClient admin, NetworkMessage msg)
        {
            // The payload is read as dynamic JSON. The (int) cast needs a SessionId member that
            // converts to an int; if it is missing or not numeric, the runtime binder throws.
            var req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // The session's product list goes back only to the admin who asked; unlike the editing
            // handlers below, nothing is broadcast.
            await SendTo(admin, NetworkMessage.Create(MessageType.SessionProductList,
                _db.GetSessionProducts((int)req.SessionId)));
        }

        // ── Product Groups ────────────────────────────────────────────────
        private async Task HandleAddProductGroup(ConnectedClient admin, NetworkMessage msg)
        {
            var g = msg.GetPayload<Rennetor.Shared.Models.ProductGroup>();
            // The database assigns the new group's id, and the confirmation text reports it, for
            // example "Group 'Drinks' added (ID:7)".
            int id = _db.AddProductGroup(g);
            await SendOk(admin, $"Group '{g.Name}' added (ID:{id})");
            // After the change is stored, every admin is sent the refreshed group list so their
            // views stay in step.
            BroadcastProductGroupListToAdminsAsync();
        }

        private async Task HandleUpdateProductGroup(ConnectedClient admin, NetworkMessage msg)
        {
            var g = msg.GetPayload<Rennetor.Shared.Models.ProductGroup>();
            // There is no existence check here; the OK reply follows whenever UpdateProductGroup
            // returns without throwing.
            _db.UpdateProductGroup(g);
            await SendOk(admin, "Group updated");
            BroadcastProductGroupListToAdminsAsync();
        }

        private async Task HandleDeleteProductGroup(ConnectedClient admin, NetworkMessage msg)
        {
            var req = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // This takes the id from a dynamic payload in the same way as
            // HandleGetSessionProducts, so a missing Id throws before anything is deleted.
            _db.DeleteProductGroup((int)req.Id);
            await SendOk(admin, "Group deleted");
            BroadcastProductGroupListToAdminsAsync();
        }

        // ── Product Requests ──────────────────────────────────────────────
        private async Task HandleProductRequest(ConnectedClient client, NetworkMessage msg)
        {
            // The client-supplied request is taken as the base. Identity fields are then
            // overwritten below with values held by the server.
            var req = msg.GetPayload<Rennetor.Shared.Models.ProductRequest>();

            // Stamp with this PC's identity
            req.ComputerNumber = client.ComputerNumber;

            // Also grab member/session from active session (authoritative server value)
            var sess = _sessionService.GetActiveSession(client.ComputerId);
            // The active session is looked up by ComputerId, while the request is stamped with
            // ComputerNumber; both come from the same connected client.
            if (sess != null)
            {
                req.MemberId = sess.Session.MemberId;
                // If the session has a null or empty member name, the name the client sent is kept
                // instead.
                req.MemberName = string.IsNullOrEmpty(sess.Session.MemberName)
                                   ? req.MemberName : sess.Session.MemberName;
                req.SessionId = sess.Session.Id;
            }
            else
            {
                // With no active session, SessionId is cleared, but MemberId and MemberName keep
                // whatever the client sent.
                req.SessionId = null;
            }

            // Save to DB
            int dbId = _db.AddProductRequest(req);
            // The database id is written back before queuing, so the pending entry and the admin
            // notifications carry the stored id.
            req.Id = dbId;

            // Add to pending queue
            lock (_requestLock) { _pendingRequests.Add(req); }

            // Forward to admins allowed to see this PC
            List<ConnectedClient> adminsSnapshot;
            // Copying the list under the lock lets the awaited sends below run without holding
            // _adminLock, and keeps concurrent admin connects or disconnects from changing the
            // list mid-enumeration.
            lock (_adminLock) { adminsSnapshot = new List<ConnectedClient>(_adminClients); }

            // Only admins for whom IsAdminAllowed accepts this PC's number are notified. Sends are
            // awaited one after another, so a slow admin delays the rest and the PC's
            // acknowledgement.
            foreach (var admin in adminsSnapshot.Where(a => IsAdminAllowed(a, req.ComputerNumber)))
                await SendTo(admin, NetworkMessage.Create(
                    MessageType.ProductRequestNotify, req));

            // Ack to PC
            await SendTo(client, NetworkMessage.Create(MessageType.ProductRequestResult,
                new { Success = (bool?)null, Message = "Request received. Waiting for staff approval." }));
        }

        // ── App Categories ────────────────────────────────────────────────
        private async Task HandleAddAppCategory(ConnectedClient admin, NetworkMessage msg)
        {
            var cat = msg.GetPayload<Rennetor.Shared.Models.AppCategory>();
            int id = _db.AddAppCategory(cat);
            await SendOk(admin, $"Category '{cat.Name}' added (ID:{id})");
            // Unlike the product group handlers, this list broadcast is awaited before the handler
            // finishes.
            await BroadcastAppCategoryListToAdminsAsync();
        }

        private async Task HandleUpdateAppCategory(ConnectedClient admin, NetworkMessage msg)
        {
            var cat = msg.GetPayload<Rennetor.Shared.Models.AppCategory>();
            _db.UpdateAppCategory(cat);
            await SendOk(admin, "Category updated");
            await BroadcastAppCategoryListToAdminsAsync();
        }

        private async Task HandleDeleteAppCategory(ConnectedClient admin, NetworkMessage msg)
        {
            var p = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // DeleteAppCategory reports whether a row was removed, and every false result is
            // answered with the sidebar message.
            bool deleted = _db.DeleteAppCategory((int)p.Id);
            if (deleted)
            {
                await SendOk(admin, "Category deleted");
                await BroadcastAppCategoryListToAdminsAsync();
            }
            else
            {
                // Nothing changed, so no list is broadcast on this path.
                await SendError(admin, "Sidebar categories cannot be deleted.");
            }
        }

        // ── Client Apps ───────────────────────────────────────────────────
        private async Task HandleAddApp(ConnectedClient admin, NetworkMessage msg)
        {
            var app = msg.GetPayload<Rennetor.Shared.Models.ClientApp>();
            int id = _db.AddApp(app);
            await SendOk(admin, $"App '{app.Name}' added (ID:{id})");
            await BroadcastAppListToAdminsAsync();
        }

        private async Task HandleUpdateApp(ConnectedClient admin, NetworkMessage msg)
        {
            var app = msg.GetPayload<Rennetor.Shared.Models.ClientApp>();
            _db.UpdateApp(app);
            await SendOk(admin, "App updated");
            await BroadcastAppListToAdminsAsync();
        }

        private async Task HandleDeleteApp(ConnectedClient admin, NetworkMessage msg)
        {
            var p = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // The result of DeleteApp is not checked, so the OK reply and broadcast follow either
            // way.
            _db.DeleteApp((int)p.Id);
            await SendOk(admin, "App deleted");
            await BroadcastAppListToAdminsAsync();
        }

        // ── Booking Log ───────────────────────────────────────────────────
        private async Task HandleAddBooking(ConnectedClient admin, NetworkMessage msg)
        {
            var book = msg.GetPayload<Rennetor.Shared.Models.Booking>();
            // The device numbers are materialised once, so the Contains calls inside the conflict
            // predicate do not re-enumerate the source.
            var devices = book.AllDeviceNumbers.ToList();

            // Conflict check: any existing active booking that shares at least one device
            // AND overlaps the time window
            var conflict = _db.GetBookings(true).FirstOrDefault(existing =>
                existing.AllDeviceNumbers.Any(d => devices.Contains(d))
                && existing.StartTime < book.EndTime
                && existing.EndTime > book.StartTime);

            // Only the first conflicting booking is reported, even if several overlap.
            if (conflict != null)
            {
                // Find which specific device conflicts for a useful message
                var conflictDevice = conflict.AllDeviceNumbers
                    .FirstOrDefault(d => devices.Contains(d));
                Rennetor.Shared.Models.Computer? pc;
                // The computer lookup runs under _computersLock. If nothing is found, or the
                // computer has no name, the label falls back to a two-digit form such as "PC-05".
                lock (_computersLock) { pc = Find(conflictDevice); }
                string pcName = !string.IsNullOrEmpty(pc?.Name) ? pc.Name : $"PC-{conflictDevice:D2}";
                await SendError(admin, $"Booking conflict: {pcName} already booked by " +
                    $"'{conflict.CustomerName}' {conflict.StartTime:MM/dd HH:mm}–{conflict.EndTime:HH:mm}");
                // Returning here leaves the booking unstamped and unsaved.
                return;
            }

            // Stamp who created this booking
            book.CreatedByEmployeeId = admin.Employee?.Id;
            // A connection with no employee records a null creator id and an empty name.
            book.CreatedByName = admin.Employee?.Username ?? "";

            // The booking must be saved first, because its new id is what links the audit log
            // entry written next.
            int id = _db.AddBooking(book);
            // Write audit log entry
            _db.AddBookingLog(id, book.CreatedByName, "created",
                $"Customer: {book.CustomerName} | Devices: {book.ComputerNumbers} | " +
                $"{book.StartTime:MM/dd HH:mm}–{book.EndTime:HH:mm} | " +
                $"Paid: {Rennetor.Shared.Helpers.MoneyFormatter.Format(book.AmountPaid, LoadCurrency())}");
            // The confirmation goes only to the creating admin; booking lists are not broadcast
            // here.
            await SendOk(admin, $"Booking for '{book.CustomerName}' added (ID:{id})");
        }
    }
}
