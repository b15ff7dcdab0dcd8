/*
 * Handles an admin's edit of an expense: checks permission, reads the edited Expense and a date
 * window from the message, validates it against the stored row and categories, then saves it. On
 * success it logs old and new values, replies OK and resends the expense window; each failed check
 * sends an error and stops.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rennetor.Server.Data;
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services;

public partial class TcpServerService
{
    private async Task HandleUpdateExpense(ConnectedClient admin, NetworkMessage msg)
    {
        if (!await CheckAdminPermission(admin, "admin:editexpenses")) return;

        dynamic payload = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
        // The Expense sub-object is re-serialized and read back as an Expense.
        dynamic req = JsonConvert.DeserializeObject<Expense>(JsonConvert.SerializeObject(payload.Expense));
        (DateTime from, DateTime to) = ParseExpenseWindow(msg);

        if (req.Amount <= 0) { await SendError(admin, "Amount must be greater than zero."); return; }
        if (string.IsNullOrWhiteSpace(req.Description)) { await SendError(admin, "Description is required."); return; }

        // The original row must exist and must not be voided.
        var existing = _db.GetExpenseById(req.Id);
        if (existing == null) { await SendError(admin, "That expense no longer exists."); return; }
        if (existing.IsVoided) { await SendError(admin, "Voided expenses cannot be edited."); return; }

        // The category name is taken from the list returned by GetExpenseCategories(true), not
        // from the client.
        var category = _db.GetExpenseCategories(true).Find(c => c.Id == req.CategoryId);
        if (category == null) { await SendError(admin, "Pick an active expense category."); return; }
        req.CategoryName = category.Name;
        string editorName = admin.Employee?.Name;
        // The name falls back to the username, then to "admin" when there is no Employee.
        req.EditedByName = string.IsNullOrEmpty(editorName) ? (admin.Employee?.Username ?? "admin") : editorName;

        if (!_db.UpdateExpense(req)) { await SendError(admin, "Could not update that expense."); return; }

        // The message is built from the values read before the update and the new request values.
        LogActivity(admin.Employee?.Id, "expense_edited",
            $"Expense #{req.Id}: {existing.CategoryName} {existing.Amount:0.##} \"{existing.Description}\" " +
            $"({existing.ExpenseDate:yyyy-MM-dd}) → {req.CategoryName} {req.Amount:0.##} \"{req.Description}\" " +
            $"({req.ExpenseDate:yyyy-MM-dd})", computerNumber: 0, memberId: null, ip: admin.IpAddress);
        await SendOk(admin, "Expense updated.");
        // The from and to dates parsed earlier choose which expenses are sent back.
        await SendExpenseWindow(admin, from, to);
    }
}
