namespace Rennetor.Shared.Models;

public class PaymentMethod
{
    /// <summary>
    /// IsSystemDefault is derived from Type, while IsDeleteProtected is a separate stored flag;
    /// either one can block deletion.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public PaymentMethodType Type { get; set; }
    public bool IsActive { get; set; } = true;
    public string? BankAccount { get; set; }
    /// <summary>Cannot be deleted once created.</summary>
    public bool IsDeleteProtected { get; set; } = false;
    /// <summary>If true, only admins can see and select this payment method.</summary>
    public bool FullAccessOnly { get; set; } = false;

    /// <summary>True for the Cash and Balance methods — cannot be deleted.</summary>
    public bool IsSystemDefault => Type is PaymentMethodType.Cash or PaymentMethodType.Balance;

    /// <summary>Display label — "Bank Name (12345)" or just the name if no account.</summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(BankAccount)
        ? Name
        : $"{Name} ({BankAccount})";

    /// <summary>
    /// ToString returns only Name, so controls bound through it never show the bank account;
    /// DisplayLabel does.
    /// </summary>
    public override string ToString() => Name;
}
