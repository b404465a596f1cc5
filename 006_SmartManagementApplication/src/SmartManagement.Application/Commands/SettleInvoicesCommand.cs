using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Settles unpaid invoices with a payment or a receipt, mixing invoices and credit notes.
/// <see cref="AllowAdvance"/> permits a surplus to be kept as an advance.
/// <para><paramref name="DocumentIds"/> lists the chosen documents;
/// <paramref name="ManualAmount"/> gives the amount when it is not derived from them.</para>
/// </summary>
public sealed record SettleInvoicesCommand(
    ThirdType Side,
    Guid ThirdId,
    DateOnly Date,
    Guid PaymentMethodId,
    IReadOnlyList<Guid> DocumentIds,
    decimal? ManualAmount,
    bool AllowAdvance,
    string? Reference,
    string? Notes,
    string? BankName = null,
    string? AccountHolder = null,
    DateOnly? DueDate = null);
