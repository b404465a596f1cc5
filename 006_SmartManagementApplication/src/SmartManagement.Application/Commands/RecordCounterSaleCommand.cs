using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Vente comptoir : facture payée au moment de la vente avec son règlement.
/// Sans client, c'est une vente au comptoir.
/// </summary>
public sealed record RecordCounterSaleCommand(
    Guid? ThirdId,
    IReadOnlyList<SaveCommercialDocumentLine> Lines,
    Guid PaymentMethodId,
    decimal AmountReceived,
    string? Reference = null);
