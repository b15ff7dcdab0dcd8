namespace Rennetor.Server.Services;

/// <summary>One transfer of wallet balance from one member to another.</summary>
public class BalanceTransfer
{
    public int SenderMemberId { get; set; }
    public int ReceiverMemberId { get; set; }
    public decimal Amount { get; set; }
    public DateTime TransferredAt { get; set; }
}
