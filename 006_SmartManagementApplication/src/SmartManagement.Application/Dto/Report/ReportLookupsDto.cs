/*
 * Holds a read-only list of commercial lookup items for reports.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Dto;

public sealed record ReportLookupsDto(IReadOnlyList<LookupItemDto> Commercials);
