using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>HTTP-backed workspace manager. Opening a company pins the session's scope to that
/// company's id — sent as X-Company-Id by SecurityHttpHandler on every subsequent call.</summary>
internal sealed class RemoteWorkspaceService : IWorkspaceService
{
    private readonly HttpClient _http;
    private readonly ICompanyScopeSelector _scope;

    public RemoteWorkspaceService(HttpClient http, ICompanyScopeSelector selector)
    {
        _http = http;
        _scope = selector;
    }

    public CompanyDto? CurrentCompany { get; private set; }

    public event EventHandler? CurrentCompanyChanged;

    public async Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
        => await _http.GetAsync<List<CompanyDto>>("api/companies", cancellationToken);

    public async Task<CompanyDto> OpenAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        var companies = await GetCompaniesAsync(cancellationToken);
        var company = companies.FirstOrDefault(c => c.Id == companyId)
            ?? throw new InvalidOperationException("Dossier introuvable ou non autorisé.");
        _scope.Select(companyId);
        CurrentCompany = company;
        CurrentCompanyChanged?.Invoke(this, EventArgs.Empty);
        return company;
    }

    public async Task<CompanyDto> CreateAsync(NewCompanyRequest request, CancellationToken cancellationToken = default)
    {
        // The company being created becomes the scope, so the exercise command that follows
        // applies to it rather than to whichever company was open before.
        var company = await _http.PostAsync<CreateCompanyCommand, CompanyDto>(
            "api/companies", new CreateCompanyCommand(
                Name: request.Name.Trim(),
                LegalStatusId: null,
                IceNumber: request.IceNumber,
                RcNumber: null,
                IfNumber: null,
                TpNumber: null,
                CnssNumber: null,
                Capital: null,
                BankAccount: null,
                Mobile: null,
                Phone: request.Phone,
                Fax: null,
                Email: request.Email,
                LogoPath: null,
                IsActive: true,
                Address: null), cancellationToken);
        _scope.Select(company.Id);

        try
        {
            await _http.PostAsync<CreateExerciceCommand, ExerciceChangeDto>(
                "api/exercices", new CreateExerciceCommand(request.ExerciceLabel, request.ExerciceStart,
                    request.ExerciceEnd, CloseCurrent: false, CarryOverPending: false), cancellationToken);
        }
        catch
        {
            // If the exercice cannot be created, leave the user on the previously open dossier.
            if (CurrentCompany is not null) _scope.Select(CurrentCompany.Id);
            throw;
        }

        CurrentCompany = company;
        CurrentCompanyChanged?.Invoke(this, EventArgs.Empty);
        return company;
    }
}
