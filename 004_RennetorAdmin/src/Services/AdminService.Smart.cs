using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rennetor.Shared.Network;
using Newtonsoft.Json;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.Services;

public partial class AdminService
{
    /// <summary>
    /// Payload names are camelCase from the parameter names, unlike the PascalCase used in the
    /// Commands file.
    /// </summary>
    public Task AddTimeCreditAsync(int memberId, decimal amount, bool isPaid,
        string notes = "", int? paymentMethodId = null)
    => Send(NetworkMessage.Create(MessageType.AddTimeCredit,
               new { memberId, amount, isPaid, notes, paymentMethodId }));

    /// <summary>
    /// Tuples are projected into named objects because Newtonsoft writes ValueTuple fields as Item1
    /// and Item2.
    /// </summary>
    public Task BatchAddTimeCreditAsync(IEnumerable<(int MemberId, decimal Amount)> items,
        bool isPaid, string notes = "", int? paymentMethodId = null)
        => Send(NetworkMessage.Create(MessageType.BatchAddTimeCredit,
               new
               {
                   items = items.Select(x => new { MemberId = x.MemberId, Amount = x.Amount }).ToList(),
                   isPaid,
                   notes,
                   paymentMethodId
               }));

    /// <summary>
    /// The three deductions default to 0; a null payableAmount is sent as null.
    /// </summary>
    public Task MarkTimeCreditPaidAsync(int memberId, int creditId,
        int? paymentMethodId = null,
        decimal balanceToDeduct = 0, decimal bonusToDeduct = 0, decimal timeBalanceToDeduct = 0,
        decimal? payableAmount = null)
    => Send(NetworkMessage.Create(MessageType.MarkTimeCreditPaid,
               new { memberId, creditId, paymentMethodId, balanceToDeduct, bonusToDeduct, timeBalanceToDeduct, payableAmount }));

    public Task VoidTimeCreditAsync(int creditId, int memberId, string reason = "")
        => Send(NetworkMessage.Create(MessageType.VoidTimeCredit,
               new { creditId, memberId, reason }));

    public Task SettleGuestOnPayAllAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.SettleGuestOnPayAll,
               new { MemberId = memberId }));

    /// <summary>Requests a member's time credits, optionally scoped to a session.</summary>
    public Task GetTimeCreditsAsync(int memberId, int? userSessionId = null)
        => Send(NetworkMessage.Create(MessageType.GetTimeCredits,
               new { memberId, userSessionId }));

    public Task GetTimeCreditPresetsAsync()
        => Send(NetworkMessage.Create(MessageType.GetTimeCreditPresets, new { }));

    /// <summary>
    /// The full preset list is sent as the payload.
    /// </summary>
    public Task SaveTimeCreditPresetsAsync(System.Collections.Generic.List<Rennetor.Shared.Models.TimeCreditPreset> presets)
        => Send(NetworkMessage.Create(MessageType.SaveTimeCreditPresets, presets));

}
