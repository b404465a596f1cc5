/*
 * Bundles one commercial document's header fields, lines, tax lines, charge lines and totals into
 * a single record whose lines, taxes, charges and totals reuse domain types.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Dto;

/// <summary>
/// ReturnsStock defaults to false, so callers may omit it. Record equality compares the three lists
/// by reference, not by their contents.
/// </summary>
public sealed record CommercialDocumentDto(
    Guid Id,
    Guid CompanyId,
    DocumentType Type,
    DocumentStatus Status,
    string Number,
    string? Reference,
    DateOnly Date,
    Guid ThirdId,
    Guid ExerciceId,
    Guid? ParentId,
    string? ParentNumber,
    Guid? CommercialId,
    Guid? ConditionId,
    Guid? ShippingModeId,
    Guid? ProjectId,
    string? Notes,
    decimal Discount,
    decimal RetentionRate,
    IReadOnlyList<CommercialDocumentLine> Lines,
    IReadOnlyList<DocumentTaxLine> Taxes,
    IReadOnlyList<DocumentChargeLine> Charges,
    DocumentTotals Totals,
    string Etag,
    DateTime CreatedAt,
    string CreatedBy,
    bool ReturnsStock = false);
