/*
 * Immutable record holding the input for saving a commercial document: header fields, discount,
 * retention rate, the item lines, and optional tax lines, charge lines, etag and stock-return
 * flag.
 */
using System;
using System.Collections.Generic;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Taxes, Charges, Etag and ReturnsStock default to null, so callers may omit them, while Lines has
/// no default and must always be passed.
/// </summary>
public sealed record SaveCommercialDocumentCommand(
    Guid? Id,
    DocumentType Type,
    DateOnly Date,
    Guid ThirdId,
    string? Reference,
    Guid? CommercialId,
    Guid? ConditionId,
    Guid? ShippingModeId,
    Guid? ProjectId,
    string? Notes,
    decimal Discount,
    decimal RetentionRate,
    IReadOnlyList<SaveCommercialDocumentLine> Lines,
    IReadOnlyList<SaveDocumentTaxLine>? Taxes = null,
    IReadOnlyList<SaveDocumentChargeLine>? Charges = null,
    string? Etag = null,
    bool? ReturnsStock = null);
