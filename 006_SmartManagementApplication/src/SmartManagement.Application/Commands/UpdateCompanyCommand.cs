/*
 * Updates a company's profile. It loads the company by id and fails if it is absent, then
 * validates the ICE number, bank account number and email. It applies the new values while keeping
 * the stored code, saves the company and returns a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

public sealed record UpdateCompanyCommand(Guid Id, string Name, Guid? LegalStatusId, string? IceNumber, string? RcNumber, string? IfNumber, string? TpNumber, string? CnssNumber, decimal? Capital, BankAccount? BankAccount, string? Mobile, string? Phone, string? Fax, string? Email, string? LogoPath, Address? Address);

public sealed class UpdateCompanyCommandHandler : IHandler<UpdateCompanyCommand, CompanyDto>
{
    public UpdateCompanyCommandHandler(ICompanyRepository repository)
        => _repository = repository;

    private readonly ICompanyRepository _repository;

    public async Task<CompanyDto> HandleAsync(UpdateCompanyCommand input, CancellationToken cancellationToken = default)
    {
        var company = await _repository.GetByIdAsync(input.Id, cancellationToken)
            ?? throw new DomainException("Company not found.");
        // Validation runs before any change, so invalid input leaves the loaded company
        // unmodified.
        MoroccanIdentifiers.Ensure(input.IceNumber, input.BankAccount?.AccountNumber, input.Email);

        // Only the legal status id is carried, with empty strings for the other ReferenceData
        // fields; a null id passes null.
        company.UpdateProfile(input.Name, company.Code, input.LegalStatusId is { } id ? new ReferenceData(id, string.Empty, string.Empty, null) : null, input.IceNumber, input.RcNumber, input.IfNumber, input.TpNumber, input.CnssNumber, input.Capital, input.BankAccount!, input.Mobile, input.Phone, input.Fax, input.Email, input.LogoPath, input.Address);
        await _repository.SaveAsync(company, cancellationToken);
        return CompanyDto.FromEntity(company);
    }
}
