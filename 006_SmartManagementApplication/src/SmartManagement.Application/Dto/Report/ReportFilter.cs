/*
 * Report query criteria: a required ThirdType side, with optional dates and ids that all default
 * to null.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record ReportFilter(
    ThirdType Side,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? ThirdId = null,
    Guid? ProductId = null,
    Guid? CommercialId = null,
    DateOnly? AsOf = null);
