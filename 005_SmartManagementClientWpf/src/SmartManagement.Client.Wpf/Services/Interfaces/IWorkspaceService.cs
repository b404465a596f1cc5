using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Current-company and company management for the client.</summary>
public interface IWorkspaceService
{
    /// <summary>Companies visible to the connected user.</summary>
    Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default);

    /// <summary>Opens a company and makes it current.</summary>
    Task<CompanyDto> OpenAsync(Guid companyId, CancellationToken cancellationToken = default);

    /// <summary>Creates a company.</summary>
    Task<CompanyDto> CreateAsync(NewCompanyRequest request, CancellationToken cancellationToken = default);

    /// <summary>The company the application currently works in (null before login).</summary>
    CompanyDto? CurrentCompany { get; }

    /// <summary>Raised when the current company changes.</summary>
    event EventHandler? CurrentCompanyChanged;
}
