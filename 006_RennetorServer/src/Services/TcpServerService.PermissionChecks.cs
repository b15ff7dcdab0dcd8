using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Rennetor.Shared.Network;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;
using Rennetor.Server.Data;

namespace Rennetor.Server.Services
{
    public partial class TcpServerService
    {
        private static readonly TimeSpan LeaderboardCacheTtl = TimeSpan.FromMinutes(5);

        private record PendingWolInfo(string Username);

        private void ResolveGroupPermissions(Employee emp)
        {
            if (emp.GroupId == null) return;
            var group = _db.GetEmployeeGroups().FirstOrDefault(g => g.Id == emp.GroupId);
            if (group != null)
                emp.Permissions = group.Permissions;
        }

        private void HandleSetMemberAccentColor(ConnectedClient client, NetworkMessage msg)
        {
            try
            {
                dynamic d = JsonConvert.DeserializeObject<dynamic>(msg.Payload)!;
                int memberId = (int)d.MemberId;
                string? color = (string?)d.AccentColor;
                _db.SetMemberAccentColor(memberId, color);
            }
            catch { }
        }

        private async Task<bool> CheckAdminPermission(ConnectedClient admin, string permKey)
        {
            var emp = admin.Employee;
            if (emp == null)
            {
                await SendError(admin, "Not authenticated");
                return false;
            }
            if (!emp.IsFullAccess && !PermissionKey.Has(emp.Permissions, permKey))
            {
                await SendError(admin, "Permission denied.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks any member/billing flow (balance topup, sale, member payment) that references
        /// a payment method flagged <c>IsFullAccessOnly</c>, unless the acting employee is a full-access
        /// admin. Silently passes when the payload has no PaymentMethodId (cash sales, etc.) so the
        /// normal codepath runs. Returns true if the caller should continue; false if a denial event
        /// was sent and the handler should bail out.
        /// </summary>
        private async Task<bool> CheckPrivatePaymentMethod(ConnectedClient client, NetworkMessage msg)
        {
            if (client.Employee?.IsFullAccess == true) return true;
            if (string.IsNullOrEmpty(msg.Payload)) return true;
            // Cheap substring check before parsing — keeps the common path fast.
            if (msg.Payload.IndexOf("PaymentMethodId", StringComparison.OrdinalIgnoreCase) < 0) return true;
            int pmId;
            try
            {
                var parsed = Newtonsoft.Json.Linq.JToken.Parse(msg.Payload);
                if (!(parsed is Newtonsoft.Json.Linq.JObject obj)) return true;
                int? id = obj["PaymentMethodId"]?.ToObject<int?>();
                pmId = id ?? 0;
            }
            catch { return true; }
            if (pmId <= 0) return true;
            if (!_db.IsPaymentMethodFullAccessOnly(pmId)) return true;

            LogActivity(client.Employee?.Id, "private_payment_method_denied",
                $"Employee '{client.Employee?.Username ?? "?"}' attempted {msg.Type} with full-access-only payment method {pmId}",
                0, null, client.IpAddress, LogType.Employee);
            await SendError(client, "This payment method is restricted to full-access employees.");
            return false;
        }
    }
}
