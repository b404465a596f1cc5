/*
 * Declares the client's company operations: create and update from commands, each returning a
 * CompanyDto, and listing the companies as a read-only list, all cancellable.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the company use cases (company card).</summary>
public interface ICompanyService
{
    Task<CompanyDto> CreateAsync(CreateCompanyCommand command, CancellationToken cancellationToken = default);

    Task<CompanyDto> UpdateAsync(UpdateCompanyCommand command, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default);
}
