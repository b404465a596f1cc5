/*
 * Fetches one third by id. It returns the third as a ThirdDto only when it belongs to the company
 * now in scope, so callers get nothing from another company.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

public sealed record GetThirdByIdQuery(Guid Id);

public sealed class GetThirdByIdQueryHandler : IHandler<GetThirdByIdQuery, ThirdDto?>
{
    private readonly IThirdRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public GetThirdByIdQueryHandler(IThirdRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<ThirdDto?> HandleAsync(GetThirdByIdQuery query, CancellationToken cancellationToken = default)
    {
        var third = await _repository.GetByIdAsync(query.Id, cancellationToken);
        // A missing third and one owned by another company both give null, so a caller cannot tell
        // the two cases apart.
        return third is not null && third.CompanyId == _companyScope.CurrentCompanyId ? third.ToDto() : null;
    }
}
