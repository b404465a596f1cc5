using System;

namespace SmartManagement.Application.Dto;

/// <summary>A document with its total, paid and still-outstanding amounts.</summary>
public sealed record OpenItemDto(
    Guid DocumentId,
    string DocumentNumber,
    string DocumentType,
    DateOnly DocumentDate,
    Guid ThirdId,
    decimal TotalAmount,
    decimal PaidAmount,
    decimal OutstandingAmount);
