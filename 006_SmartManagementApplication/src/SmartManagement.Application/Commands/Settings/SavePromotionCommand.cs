/*
 * Immutable record with value equality that carries the inputs for saving a promotion, with no
 * validation of its own.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Id and the three scope identifiers may be null; nothing here checks date order or the rate's
/// range.
/// </summary>
public sealed record SavePromotionCommand(
    Guid? Id,
    string Name,
    DateOnly StartDate,
    DateOnly EndDate,
    Guid? ProductId,
    Guid? ProductFamilyId,
    Guid? CustomerFamilyId,
    decimal DiscountRate);
