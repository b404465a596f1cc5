/*
 * Immutable view of a numbering policy, built from the domain entity by copying each of its
 * fields.
 */
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record NumberingPolicyDto(
    Guid Id,
    Guid CompanyId,
    NumberingType DocumentType,
    string Prefix,
    int NextSequence)
{
    /// <summary>
    /// Arguments are passed by position, so their order must match the record's parameter list.
    /// </summary>
    public static NumberingPolicyDto FromEntity(NumberingPolicy policy) => new(
        policy.Id,
        policy.CompanyId,
        policy.DocumentType,
        policy.Prefix,
        policy.NextSequence);
}
