/*
 * Handles admin requests that change member user groups, add, list and clear member notes, and
 * add, update and delete products. Each handler reads the message payload, calls the matching
 * `_db` method, and replies to the requesting admin with `SendOk` or a list message. Member
 * changes then push a member update, and product changes push the product list to admins. Group
 * changes and note clearing first pass `CheckAdminPermission` and are recorded with `LogActivity`.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rennetor.Server.Data;
using Serilog;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;

namespace Rennetor.Server.Services
{
    // ════════════════════════════════════════════════════════════════
    //  TCP SERVER SERVICE
    // ════════════════════════════════════════════════════════════════
    public partial class TcpServerService
    {
        // ═══════════════════════════════════════════════════════
        //  MEMBER USER GROUP
        // ═══════════════════════════════════════════════════════
        private async Task HandleSetUserGroup(ConnectedClient admin, NetworkMessage msg)
        {
            // A failed check returns at once, so nothing is read, stored or logged.
            if (!await CheckAdminPermission(admin, "admin:changeusergroup")) return;
            var req      = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            int memberId = (int)req.MemberId;
            int groupId  = (int)req.GroupId;
            _db.SetMemberUserGroup(memberId, groupId);
            LogActivity(admin.Employee?.Id, "usergroup_changed",
                $"User group changed to {groupId} by {admin.Employee?.Username ?? "admin"}",
                computerNumber: 0, memberId: memberId, ip: admin.IpAddress, logType: LogType.Member);
            // This broadcast is awaited before the admin gets the OK, unlike the note and product
            // handlers, which reply first.
            await BroadcastMemberUpdateAsync(memberId);
            await SendOk(admin, "User group updated");
        }


        // ═══════════════════════════════════════════════════════
        //  MEMBER NOTES
        // ═══════════════════════════════════════════════════════
        private async Task HandleAddMemberNote(ConnectedClient admin, NetworkMessage msg)
        {
            var note = msg.GetPayload<MemberNote>();
            // The author fields come from the connection's employee, replacing whatever the client
            // put in the payload.
            note.CreatedByEmployeeId = admin.Employee?.Id;
            note.CreatedByName       = admin.Employee?.Name ?? "";
            _db.AddMemberNote(note);
            await SendOk(admin, "Note saved");
            // The admin then gets the member's note list, fetched with limit 0, the same value
            // `HandleGetMemberNotes` passes when no `Limit` is sent.
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberNoteList,
                _db.GetMemberNotes(note.MemberId, 0)));
            // The discarded task is not awaited, so the handler ends without waiting for the
            // broadcast to finish.
            _ = BroadcastMemberUpdateAsync(note.MemberId);
        }

        private async Task HandleGetMemberNotes(ConnectedClient admin, NetworkMessage msg)
        {
            dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // If `Limit` is absent, 0 is passed on. A missing `MemberId` makes the int cast below
            // throw before the database is called.
            int limit   = (req.Limit != null) ? (int)req.Limit : 0;
            await SendTo(admin, NetworkMessage.Create(MessageType.MemberNoteList,
                _db.GetMemberNotes((int)req.MemberId, limit)));
        }

        private async Task HandleClearMemberNotes(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:clearnotes")) return;
            // The cast throws if `MemberId` is missing, so nothing is cleared or logged.
            int memberId = (int)JsonConvert.DeserializeObject<dynamic>(msg.Payload).MemberId;
            _db.ClearMemberNotes(memberId);
            LogActivity(admin.Employee?.Id, "notes_cleared",
                "All notes cleared by " + (admin.Employee?.Username ?? "admin"),
                computerNumber: 0, memberId: memberId, ip: admin.IpAddress, logType: LogType.Member);
            await SendOk(admin, "Notes cleared");
            _ = BroadcastMemberUpdateAsync(memberId);
        }

        private async Task HandleAddProduct(ConnectedClient admin, NetworkMessage msg)
        {
            var prod = msg.GetPayload<Product>();
            // The returned id appears in the reply. For example, a product named "Tea" that is
            // stored with id 12 gives "Product 'Tea' added (ID:12)".
            var _aid = _db.AddProduct(prod);
            await SendOk(admin, $"Product '{prod.Name}' added (ID:{_aid})");
            // The product list goes to admins without being awaited, after the OK has been sent.
            _ = BroadcastProductListToAdminsAsync();
        }

        private async Task HandleUpdateProduct(ConnectedClient admin, NetworkMessage msg)
        {
            var prod = msg.GetPayload<Product>();
            _db.UpdateProduct(prod);
            await SendOk(admin, "Product updated");
            _ = BroadcastProductListToAdminsAsync();
        }

        private async Task HandleDeleteProduct(ConnectedClient admin, NetworkMessage msg)
        {
            var data = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            _db.DeleteProduct((int)data.Id);
            await SendOk(admin, "Product deleted");
            _ = BroadcastProductListToAdminsAsync();
        }
    }
}
