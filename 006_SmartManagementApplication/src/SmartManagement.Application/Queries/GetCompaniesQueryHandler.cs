/*
 * Loads the companies returned by the injected repository's ListAsync and maps each one to a
 * CompanyDto; the query argument is never read, so nothing is filtered here.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Liste les entreprises locales enregistrées dans la fiche société.
/// </summary>
public sealed class GetCompaniesQueryHandler : IHandler<GetCompaniesQuery, IReadOnlyList<CompanyDto>>
{
    private readonly ICompanyRepository _repository;

    public GetCompaniesQueryHandler(ICompanyRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<CompanyDto>> HandleAsync(GetCompaniesQuery query, CancellationToken cancellationToken = default)
    {
        var companies = await _repository.ListAsync(cancellationToken);
        // ToList runs the projection once, so callers get a fixed list and enumerating it never
        // re-runs the mapping.
        return companies.Select(CompanyDto.FromEntity).ToList();
    }
}
