/*
 * Validates the input identifiers, looks up the company stored under the current scope's id, and
 * builds a fresh Company entity from the command before saving it and returning it as a DTO.
 * Whether that lookup finds a record decides both the id and the code. A miss yields a new GUID
 * and the repository's next SOC code. A hit reuses the scope id and the stored code, so repeated
 * calls keep the same identity and number.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Creates-or-updates administered company with automatic SOC code. The first save
/// (scope default = Guid.Empty) assigns a real singleton GUID as its id (multi-tenancy
/// bootstrap); once that record exists the singleton is updated in place.
/// </summary>
public sealed class CreateCompanyCommandHandler : IHandler<CreateCompanyCommand, CompanyDto>
{
    private const string CodePrefix = "SOC";

    private readonly ICompanyRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public CreateCompanyCommandHandler(ICompanyRepository companyRepository, ICompanyScopeProvider companyScope)
    {
        _repository = companyRepository;
        _companyScope = companyScope;
    }

    public async Task<CompanyDto> HandleAsync(CreateCompanyCommand input, CancellationToken cancellationToken = default)
    {
        // Validation runs before any repository access, so bad ICE, account number or email input
        // ends the command with no lookup and no save.
        MoroccanIdentifiers.Ensure(input.IceNumber, input.BankAccount?.AccountNumber, input.Email);

        var existing = await _repository.GetByIdAsync(_companyScope.CurrentCompanyId, cancellationToken);
        var id = existing is null ? Guid.NewGuid() : _companyScope.CurrentCompanyId;
        // Only a first creation draws a code from NextCodeAsync; reusing existing.Code stops the
        // sequence from advancing on every update.
        var code = existing is null ? await _repository.NextCodeAsync(CodePrefix, cancellationToken) : existing.Code;
        var company = new Company(
            input.Name,
            code,
            input.LegalStatusId is null ? null : new ReferenceData(input.LegalStatusId.Value, string.Empty, string.Empty),
            input.IceNumber,
            input.RcNumber,
            input.IfNumber,
            input.TpNumber,
            input.CnssNumber,
            input.Capital,
            input.BankAccount,
            input.Mobile,
            input.Phone,
            input.Fax,
            input.Email,
            input.LogoPath,
            input.IsActive,
            input.Address,
            createdBy: "System",
            id: id);
        await _repository.SaveAsync(company, cancellationToken);
        return CompanyDto.FromEntity(company);
    }
}
