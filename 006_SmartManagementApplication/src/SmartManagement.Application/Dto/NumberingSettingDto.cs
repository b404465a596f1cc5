using System;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Numbering status row. <see cref="Prefix"/> and <see cref="NextSequence"/>
/// are the (possibly unpersisted default) policy parameters; <see cref="NextNumber"/>
/// is what the next issued number of this type would be, computed in-memory
/// via <see cref="NumberingPolicy.NextNumber"/>.
/// </summary>
public sealed record NumberingSettingDto(
    NumberingType Type,
    string Prefix,
    int NextSequence,
    string NextNumber)
{
    /// <summary>
    /// Projects a <see cref="NumberingPolicy"/> row (or a synthesized
    /// default-prefix row when none exists yet) into the dto, computing
    /// <see cref="NextNumber"/> in-memory from the policy.
    /// </summary>
    public static NumberingSettingDto From(NumberingType type, NumberingPolicy? policy)
    {
        var row = policy ?? new NumberingPolicy(Guid.NewGuid(), type, NumberingTypeRules.DefaultPrefix(type), 1);
        return new NumberingSettingDto(type, row.Prefix, row.NextSequence, row.NextNumber());
    }
}
