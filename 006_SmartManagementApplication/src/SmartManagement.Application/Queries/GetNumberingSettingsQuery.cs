/*
 * Builds one numbering setting for each editable document type by matching it against the stored
 * policies. A type with no stored policy still appears, and the DTO factory receives the default
 * value in place of a policy.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>Lee la numeración configurable de cada tipo de documento editable.</summary>
public sealed record GetNumberingSettingsQuery;

public sealed class GetNumberingSettingsQueryHandler : IHandler<GetNumberingSettingsQuery, IReadOnlyList<NumberingSettingDto>>
{
    private readonly INumberingPolicyRepository _repository;
    public GetNumberingSettingsQueryHandler(INumberingPolicyRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<NumberingSettingDto>> HandleAsync(GetNumberingSettingsQuery query, CancellationToken cancellationToken = default)
    {
        var policies = await _repository.ListAsync(cancellationToken);
        // ToDictionary throws if two policies share a DocumentType, so the repository list must
        // hold at most one policy per type.
        var byType = policies.ToDictionary(p => p.DocumentType);
        var settings = new List<NumberingSettingDto>();
        // The loop runs over NumberingTypeRules.Editable, not over the policies. Output order and
        // count follow that list, and policies for other types are dropped.
        settings.AddRange(NumberingTypeRules.Editable.Select(type => NumberingSettingDto.From(type, byType.GetValueOrDefault(type))));

        return settings.AsReadOnly();
    }
}
