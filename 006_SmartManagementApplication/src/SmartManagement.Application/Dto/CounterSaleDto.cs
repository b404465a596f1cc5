namespace SmartManagement.Application.Dto;

/// <summary>Le résultat d'une vente comptoir : la facture émise, ce qui a été encaissé et la monnaie rendue.</summary>
public sealed record CounterSaleDto(
    Guid InvoiceId,
    string InvoiceNumber,
    decimal NetToPay,
    decimal Paid,
    decimal Change,
    string? PaymentNumber);
