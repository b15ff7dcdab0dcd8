/*
 * Sends requests that manage members' time credits: adding credit for one or many members, marking
 * a credit paid, voiding it, settling a guest, reading credits and reading or saving presets. Each
 * method puts its arguments into a payload whose names the server reads and passes it to Send
 * through NetworkMessage.Create, returning only the send task.
 */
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
    /// Payload names are PascalCase, the names the server's time-credit handler reads.
    /// </summary>
    public Task AddTimeCreditAsync(int memberId, decimal amount, bool isPaid,
        string notes = "", int? paymentMethodId = null)
    => Send(NetworkMessage.Create(MessageType.AddTimeCredit,
               new { MemberId = memberId, Amount = amount, IsPaid = isPaid, Notes = notes, PaymentMethodId = paymentMethodId }));

    /// <summary>
    /// Each tuple is projected into a MemberId/Amount object and materialized with ToList, while
    /// isPaid, notes and paymentMethodId are sent once and apply to every item.
    /// </summary>
    public Task BatchAddTimeCreditAsync(IEnumerable<(int MemberId, decimal Amount)> items,
        bool isPaid, string notes = "", int? paymentMethodId = null)
        => Send(NetworkMessage.Create(MessageType.BatchAddTimeCredit,
               new
               {
                   Items = items.Select(x => new { MemberId = x.MemberId, Amount = x.Amount }).ToList(),
                   IsPaid = isPaid,
                   Notes = notes,
                   PaymentMethodId = paymentMethodId
               }));

    /// <summary>
    /// The three deduction amounts default to 0 and payableAmount defaults to null, so a call with
    /// only the two ids leaves every optional value at that default.
    /// </summary>
    public Task MarkTimeCreditPaidAsync(int memberId, int creditId,
        int? paymentMethodId = null,
        decimal balanceToDeduct = 0, decimal bonusToDeduct = 0, decimal timeBalanceToDeduct = 0,
        decimal? payableAmount = null)
    => Send(NetworkMessage.Create(MessageType.MarkTimeCreditPaid,
               new { MemberId = memberId, CreditId = creditId, PaymentMethodId = paymentMethodId, BalanceToDeduct = balanceToDeduct, BonusToDeduct = bonusToDeduct, TimeBalanceToDeduct = timeBalanceToDeduct, PayableAmount = payableAmount }));

    /// <summary>
    /// This takes creditId before memberId, the reverse of MarkTimeCreditPaidAsync; the named
    /// payload fields keep them apart on the wire.
    /// </summary>
    public Task VoidTimeCreditAsync(int creditId, int memberId, string reason = "")
        => Send(NetworkMessage.Create(MessageType.VoidTimeCredit,
               new { CreditId = creditId, MemberId = memberId, Reason = reason }));

    public Task SettleGuestOnPayAllAsync(int memberId)
        => Send(NetworkMessage.Create(MessageType.SettleGuestOnPayAll,
               new { MemberId = memberId }));

    /// <summary>Requests a member's time credits, optionally scoped to a session.</summary>
    public Task GetTimeCreditsAsync(int memberId, int? userSessionId = null)
        => Send(NetworkMessage.Create(MessageType.GetTimeCredits,
               new { MemberId = memberId, UserSessionId = userSessionId }));

    /// <summary>
    /// Sends an empty payload; the presets come back by some other route.
    /// </summary>
    public Task GetTimeCreditPresetsAsync()
        => Send(NetworkMessage.Create(MessageType.GetTimeCreditPresets, new { }));

    /// <summary>
    /// The preset list itself is the payload, not a wrapper object, so the server receives a bare
    /// JSON array.
    /// </summary>
    public Task SaveTimeCreditPresetsAsync(System.Collections.Generic.List<Rennetor.Shared.Models.TimeCreditPreset> presets)
        => Send(NetworkMessage.Create(MessageType.SaveTimeCreditPresets, presets));

}
