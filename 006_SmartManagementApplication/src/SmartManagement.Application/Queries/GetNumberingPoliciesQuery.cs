/*
 * Lists the stored numbering policies and maps each entity to a DTO, keeping the repository's
 * order and count.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Lista las políticas de numeración de la empresa actual.</summary>
public sealed record GetNumberingPoliciesQuery;

public sealed class GetNumberingPoliciesQueryHandler : IHandler<GetNumberingPoliciesQuery, IReadOnlyList<NumberingPolicyDto>>
{
    private readonly INumberingPolicyRepository _repository;
    public GetNumberingPoliciesQueryHandler(INumberingPolicyRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<NumberingPolicyDto>> HandleAsync(GetNumberingPoliciesQuery query, CancellationToken cancellationToken = default)
    {
        var policies = await _repository.ListAsync(cancellationToken);
        // ToList builds the list before returning, so the caller gets a finished list instead of a
        // lazy sequence that would rerun FromEntity on every enumeration.
        return policies.Select(NumberingPolicyDto.FromEntity).ToList();
    }
}
