/*
 * Immutable record describing one audit entry; only EntityId is nullable, so an entry may carry no
 * entity id.
 */
namespace SmartManagement.Application.Dto;

public sealed record AuditEntryDto(
    Guid Id,
    DateTime OccurredAt,
    string UserName,
    string Operation,
    string Action,
    Guid? EntityId,
    string Reference);
