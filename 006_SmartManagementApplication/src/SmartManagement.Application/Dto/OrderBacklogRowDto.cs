using System;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// One order backlog line: a quantity of a product ordered on a commercial
/// document (<see cref="Ordered"/>), with how much of it has since been
/// delivered (<see cref="Delivered"/>) and therefore still pending
/// (<see cref="Ordered"/> − <see cref="Delivered"/>).
/// </summary>
public sealed record OrderBacklogRowDto(
    Guid DocumentId,
    DocumentType DocumentType,
    DocumentStatus Status,
    string Number,
    DateOnly Date,
    Guid ThirdId,
    string ThirdCode,
    string ThirdName,
    Guid? CommercialId,
    string CommercialName,
    Guid ProductId,
    string ProductCode,
    string Designation,
    string FamilyName,
    decimal Ordered,
    decimal Delivered,
    decimal RemainingAmount)
{
    /// <summary>Quantity of this product still undelivered on this order line.</summary>
    public decimal Remaining => Ordered - Delivered;
}
