/*
 * Records an expense submitted by an admin. After a permission check, it rejects the request with
 * an error, before anything is stored, if the amount is zero or less, the description is blank, or
 * the category is not in the fetched list. It then copies the category and submitter names onto
 * the expense, saves it, writes a financial activity log entry, and replies with a confirmation
 * followed by the expense window parsed from the same message.
 */
using Rennetor.Server.Data;
using Rennetor.Shared;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private async Task HandleAddExpense(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:submitexpenses")) return;

            dynamic req = JsonConvert.DeserializeObject<dynamic>(msg.Payload);
            // Round-trips the dynamic sub-object through JSON to get a typed Expense.
            var exp = JsonConvert.DeserializeObject<Expense>(JsonConvert.SerializeObject(req.Expense));

            var (from, to) = ParseExpenseWindow(msg);
            if (exp.Amount <= 0)
            {
                await SendError(admin, "Amount must be greater than zero.");
                return;
            }

            if (string.IsNullOrWhiteSpace(exp.Description))
            {
                await SendError(admin, "Description is required.");
                return;
            }

            var categories = _db.GetExpenseCategories(true);
            // Only categories returned by this fetch are accepted, so any other id gets the
            // active-category error.
            ExpenseCategory picked = categories.Find(c => c.Id == exp.CategoryId);
            if (picked == null)
            {
                await SendError(admin, "Pick an active expense category.");
                return;
            }
            // Snapshot category + submitter so list views don't need to double as joins.
            exp.CategoryName = picked.Name;
            exp.SubmittedByEmployeeId = admin.Employee?.Id;
            string submitterName = admin.Employee?.Name;
            // Falls back to the username when the name is empty, and to "admin" when there is no
            // employee.
            exp.SubmittedByName = string.IsNullOrEmpty(submitterName)
                ? admin.Employee?.Username ?? "admin"
                : submitterName;

            exp.Id = _db.AddExpense(exp);
            LogActivity(admin.Employee?.Id, "expense_added",
                string.Format("Expense {0} {1:0.##} on {2:yyyy-MM-dd} — {3}",
                    new object[] { exp.CategoryName, exp.Amount, exp.ExpenseDate, exp.Description }),
                0, null, admin.IpAddress, LogType.Financial);

            await SendOk(admin, "Expense recorded.");
            await SendExpenseWindow(admin, from, to);
        }
    }
}
