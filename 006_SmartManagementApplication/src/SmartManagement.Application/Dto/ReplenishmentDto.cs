/*
 * Immutable record that pairs a read-only list of replenishment lines with a read-only list of
 * lookup items.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Dto;

public sealed record ReplenishmentDto(
    IReadOnlyList<ReplenishmentLineDto> Lines,
    IReadOnlyList<LookupItemDto> Suppliers);
