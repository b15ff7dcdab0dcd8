/*
 * Admin handlers for voiding expenses, copying one month's recurring expenses into the next month
 * and managing expense categories, plus news list edits and building leaderboard payloads with a
 * short-lived cache. Each expense handler checks an admin permission string, validates against the
 * database, writes the change, logs an activity entry and replies with OK or an error. Handlers
 * that change expenses then resend the expense list for the From/To window carried in the same
 * payload. Category changes are pushed to every connected admin from a copy of the admin list
 * taken under `_adminLock`. Leaderboard results are cached per (period, app id) pair.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Shared.Models;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Serilog;

namespace Rennetor.Server.Services
{
    /// <summary>
    /// Handles all TCP client connections and message dispatch.
    /// </summary>
    public partial class TcpServerService
    {
// ── Expense tracking ──────────────────────────────────────────────────────

        /// <summary>Admin voids a wrong expense entry, then gets a fresh list back.</summary>
        private async Task HandleVoidExpense(ConnectedClient admin, NetworkMessage msg)
        {
            // A failed permission check ends the handler before the payload is read or anything is
            // written.
            if (!await CheckAdminPermission(admin, "admin:deleteexpenses")) return;

            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int expenseId = (int)data.ExpenseId;
            // The window is read from the same payload, so the refreshed list sent at the end
            // matches the range the client is viewing; a missing From or To falls back to the
            // defaults in ParseExpenseWindow.
            var (from, to) = ParseExpenseWindow(msg);

            var expense = _db.GetExpenseById(expenseId);
            if (expense == null)
            {
                await SendError(admin, "That expense no longer exists.");
                return;
            }
            // A voided expense can still be fetched by id, so a second void is reported as an
            // error instead of being repeated.
            if (expense.IsVoided)
            {
                await SendError(admin, "That expense is already voided.");
                return;
            }

            // The name recorded as the voider is the employee's Name if it is non-empty, otherwise
            // their Username, otherwise "admin"; a session with no Employee records "admin".
            string who = !string.IsNullOrEmpty(admin.Employee?.Name) ? admin.Employee!.Name : admin.Employee?.Username ?? "admin";
            // VoidExpense reports success as a bool, and on false nothing is logged and no list is
            // resent.
            if (!_db.VoidExpense(expenseId, who))
            {
                await SendError(admin, "Could not void that expense.");
                return;
            }

            // The log text uses the expense read before the void, so it records the category,
            // amount, description and date of the entry that was removed.
            LogActivity(admin.Employee?.Id, "expense_voided",
                $"Voided expense #{expenseId}: {expense.CategoryName} {expense.Amount:0.##} " +
                $"\"{expense.Description}\" ({expense.ExpenseDate:yyyy-MM-dd})",
                computerNumber: 0, memberId: null, ip: admin.IpAddress, logType: LogType.Financial);

            await SendOk(admin, "Expense voided.");
            await SendExpenseWindow(admin, from, to);
        }

        /// <summary>Copies one month's recurring expenses into the following month (skips duplicates).</summary>
        private async Task HandleDuplicateRecurringExpenses(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:submitexpenses")) return;

            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            var sourceMonth = (DateTime)data.SourceMonth;
            var (from, to) = ParseExpenseWindow(msg);

            // SourceMonth may be any date in the month, because the target month below is built
            // from its year and month only.
            var recurring = _db.GetRecurringExpensesForMonth(sourceMonth);

            // Same day-of-month next month, clamped for short months (recurring paystubs).
            var targetMonth = new DateTime(sourceMonth.Year, sourceMonth.Month, 1).AddMonths(1);
            string who = !string.IsNullOrEmpty(admin.Employee?.Name) ? admin.Employee!.Name : admin.Employee?.Username ?? "admin";

            int copied = 0, skipped = 0;
            foreach (var exp in recurring)
            {
                // The duplicate test matches on category, description, amount and target month, so
                // running the copy twice for the same month adds nothing the second time and
                // counts every entry as skipped.
                if (_db.ExpenseDuplicateExists(exp.CategoryId, exp.Description, exp.Amount, targetMonth))
                {
                    skipped++;
                    continue;
                }
                // The target month starts on day 1, so AddMonths never shifts it, and the day is
                // clamped per entry; for example, an entry on the 31st copied into a 28-day month
                // lands on the 28th, while one on the 15th stays on the 15th.
                int day = Math.Min(exp.ExpenseDate.Day, DateTime.DaysInMonth(targetMonth.Year, targetMonth.Month));
                _db.AddExpense(new Expense
                {
                    ExpenseDate = new DateTime(targetMonth.Year, targetMonth.Month, day),
                    CategoryId = exp.CategoryId,
                    CategoryName = exp.CategoryName,
                    Description = exp.Description,
                    Amount = exp.Amount,
                    IsRecurring = true,
                    SubmittedByEmployeeId = admin.Employee?.Id,
                    SubmittedByName = who
                });
                copied++;
            }

            // No log entry is written when every recurring expense was already present or none
            // were found.
            if (copied > 0)
                LogActivity(admin.Employee?.Id, "expenses_duplicated",
                    $"Copied {copied} recurring expense(s) from {sourceMonth:yyyy-MM} to {targetMonth:yyyy-MM} " +
                    $"({skipped} already present)",
                    computerNumber: 0, memberId: null, ip: admin.IpAddress, logType: LogType.Financial);

            // The reply separates an empty source month from one whose entries were all skipped.
            await SendOk(admin, recurring.Count == 0
                ? $"No recurring expenses found in {sourceMonth:yyyy-MM}."
                : $"{copied} copied to {targetMonth:yyyy-MM}, {skipped} already present.");
            await SendExpenseWindow(admin, from, to);
        }

        private async Task HandleGetExpenseCategories(ConnectedClient admin)
        {
            if (!await CheckAdminPermission(admin, "admin:viewexpenses")) return;
            await SendTo(admin, NetworkMessage.Create(MessageType.ExpenseCategoryList, _db.GetExpenseCategories()));
        }

        private async Task HandleAddExpenseCategory(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:editexpenses")) return;

            var cat = msg.GetPayload<ExpenseCategory>();
            // Blank or whitespace-only names are rejected here; later messages show the name
            // trimmed.
            if (string.IsNullOrWhiteSpace(cat.Name))
            {
                await SendError(admin, "Category name is required.");
                return;
            }
            if (_db.ExpenseCategoryNameExists(cat.Name))
            {
                await SendError(admin, $"\"{cat.Name.Trim()}\" already exists.");
                return;
            }

            _db.AddExpenseCategory(cat);
            LogActivity(admin.Employee?.Id, "expense_category_added",
                $"Expense category \"{cat.Name.Trim()}\" added", computerNumber: 0, memberId: null, ip: admin.IpAddress);

            await SendOk(admin, "Category added.");
            // The broadcast is not awaited, so the handler returns right after the OK, and any
            // failure during the broadcast does not reach this handler.
            _ = BroadcastExpenseCategoryListToAdminsAsync();
        }

        private async Task HandleUpdateExpenseCategory(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:editexpenses")) return;

            var cat = msg.GetPayload<ExpenseCategory>();
            if (string.IsNullOrWhiteSpace(cat.Name))
            {
                await SendError(admin, "Category name is required.");
                return;
            }
            // Unlike the add path, the category's own Id is passed to the name check.
            if (_db.ExpenseCategoryNameExists(cat.Name, cat.Id))
            {
                await SendError(admin, $"\"{cat.Name.Trim()}\" already exists.");
                return;
            }

            _db.UpdateExpenseCategory(cat);
            LogActivity(admin.Employee?.Id, "expense_category_edited",
                $"Expense category #{cat.Id} renamed to \"{cat.Name.Trim()}\"", computerNumber: 0, memberId: null, ip: admin.IpAddress);

            await SendOk(admin, "Category updated.");
            _ = BroadcastExpenseCategoryListToAdminsAsync();
        }

        private async Task HandleDeleteExpenseCategory(ConnectedClient admin, NetworkMessage msg)
        {
            if (!await CheckAdminPermission(admin, "admin:editexpenses")) return;

            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int id = (int)data.Id;

            // The count is checked before deactivating, so the last active category cannot be
            // removed.
            if (_db.CountActiveExpenseCategories() <= 1)
            {
                await SendError(admin, "At least one expense category must remain.");
                return;
            }

            // The category is deactivated through DeactivateExpenseCategory rather than deleted.
            _db.DeactivateExpenseCategory(id);
            LogActivity(admin.Employee?.Id, "expense_category_deleted",
                $"Expense category #{id} removed", computerNumber: 0, memberId: null, ip: admin.IpAddress);

            await SendOk(admin, "Category removed.");
            _ = BroadcastExpenseCategoryListToAdminsAsync();
        }

        /// <summary>Pulls the requested From/To dates off an expense-window message.</summary>
        private static (DateTime from, DateTime to) ParseExpenseWindow(NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            // `data?.` covers a payload that deserializes to null; the defaults give a window from
            // this day last month to tomorrow, so entries dated today fall inside it.
            DateTime from = data?.From != null ? (DateTime)data.From : DateTime.Today.AddMonths(-1);
            DateTime to = data?.To != null ? (DateTime)data.To : DateTime.Today.AddDays(1);
            return (from, to);
        }

        /// <summary>
        /// The list is read fresh from the database on every call, so it reflects the write made
        /// just before.
        /// </summary>
        private Task SendExpenseWindow(ConnectedClient admin, DateTime from, DateTime to)
            => SendTo(admin, NetworkMessage.Create(MessageType.ExpenseList,
                _db.GetExpensesInRange(from, to)));

        /// <summary>Categories management is visible to every admin session, so the new
        /// list is pushed to all of them, not just the caller.</summary>
        private async Task BroadcastExpenseCategoryListToAdminsAsync()
        {
            List<ConnectedClient> snapshot;
            // The list is copied under the lock and the sends happen outside it, so slow sends do
            // not hold `_adminLock` and admins who join or leave meanwhile do not disturb the
            // loop.
            lock (_adminLock) snapshot = new List<ConnectedClient>(_adminClients);
            // The categories are fetched once and the same list is sent to every admin.
            var cats = _db.GetExpenseCategories();
            // Sends run one after another, so a slow admin connection delays those after it.
            foreach (var a in snapshot)
                await SendTo(a, NetworkMessage.Create(MessageType.ExpenseCategoryList, cats));
        }

        // ── News announcements ────────────────────────────────────────────────────

        private Task HandleGetNewsList(ConnectedClient client)
            => SendTo(client, NetworkMessage.Create(MessageType.NewsList, _db.GetNewsItems(activeOnly: false)));

        private async Task HandleAddNews(ConnectedClient client, NetworkMessage msg)
        {
            var item = msg.GetPayload<NewsItem>();
            // The Id returned by the database is stored on the item before the lists are sent.
            item.Id = _db.AddNews(item);
            // The caller gets the full list including inactive items (activeOnly: false) before
            // the broadcast to others.
            await SendTo(client, NetworkMessage.Create(MessageType.NewsList, _db.GetNewsItems(activeOnly: false)));
            await BroadcastNewsAsync();
        }

        private async Task HandleUpdateNews(ConnectedClient client, NetworkMessage msg)
        {
            _db.UpdateNews(msg.GetPayload<NewsItem>());
            await SendTo(client, NetworkMessage.Create(MessageType.NewsList, _db.GetNewsItems(activeOnly: false)));
            await BroadcastNewsAsync();
        }

        private async Task HandleDeleteNews(ConnectedClient client, NetworkMessage msg)
        {
            dynamic data = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
            int id = (int)data.Id;
            _db.DeleteNews(id);
            await SendTo(client, NetworkMessage.Create(MessageType.NewsList, _db.GetNewsItems(activeOnly: false)));
            await BroadcastNewsAsync();
        }

        // ── Leaderboard ──────────────────────────────────────────────────────────

        /// <summary>
        /// The app a leaderboard request applies to when it asks for none: the configured
        /// default title, falling back to the first configured title when no
        /// default is set.
        /// </summary>
        private int? GetDefaultLeaderboardGameId()
        {
            // The setting is read as a string with "0" as its default; for example "7" gives 7,
            // while "0", a negative number or non-numeric text falls through to the first
            // leaderboard game's Id, or null when none are configured.
            if (int.TryParse(_db.GetSetting("DefaultLeaderboardGameId", "0"), out int configured) && configured > 0)
                return configured;
            return _db.GetLeaderboardGames().FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Rankings for the period on one configured application — or, with
        /// appId null, across all of them combined — cached for a short time so repeated
        /// requests reuse the same result.
        /// </summary>
        private LeaderboardPayload GetLeaderboardPayload(LeaderboardPeriod period, int? appId)
        {
            // A null appId forms its own key, so the combined ranking is cached apart from each
            // single app.
            var key = (period, appId);
            // An entry is reused only while younger than LeaderboardCacheTtl, measured on the
            // local clock.
            if (_leaderboardCache.TryGetValue(key, out var hit) &&
                DateTime.Now - hit.At < LeaderboardCacheTtl)
                return hit.Data;

            var payload = new LeaderboardPayload
            {
                Period = period,
                AppId = appId,
                Entries = _db.GetLeaderboard(period, appId),
                Games = _db.GetLeaderboardGames()
            };
            // A stale or missing entry is overwritten with the fresh payload and its build time.
            _leaderboardCache[key] = (DateTime.Now, payload);
            return payload;
        }
    }
}
