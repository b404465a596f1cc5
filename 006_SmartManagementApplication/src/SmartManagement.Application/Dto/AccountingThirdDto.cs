/*
 * Record of a third's id, code and name, plus an accounting code that may be null.
 */
namespace SmartManagement.Application.Dto;

public sealed record AccountingThirdDto(
    Guid Id,
    string Code,
    string Name,
    string? AccountingCode);
