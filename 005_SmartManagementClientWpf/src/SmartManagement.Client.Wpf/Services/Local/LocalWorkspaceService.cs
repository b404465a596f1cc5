/*
 * Tracks which company dossier is open and keeps the company scope selector in line with it, so
 * tenant-scoped handlers run against the chosen company. Opening looks the company up in the full
 * list, selects its id, then stores it and raises CurrentCompanyChanged. Creating switches the
 * selector between Guid.Empty, the previous company and the new one around two handler calls. Each
 * handler call gets a fresh scope through HandleAsync, while the selector is held for the
 * service's whole lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>In-process workspace service over the same Application handlers as the server (a scope per call).</summary>
internal sealed class LocalWorkspaceService : IWorkspaceService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ICompanyScopeSelector _scopeSelector;

    public LocalWorkspaceService(IServiceScopeFactory scopeFactory, ICompanyScopeSelector scopeSelector)
    {
        _scopeFactory = scopeFactory;
        _scopeSelector = scopeSelector;
    }

    /// <summary>
    /// Null until a dossier is opened or created. It is set only after the selector has been
    /// switched.
    /// </summary>
    public CompanyDto? CurrentCompany { get; private set; }

    public event EventHandler? CurrentCompanyChanged;

    public Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
        => HandleAsync<GetCompaniesQuery, IReadOnlyList<CompanyDto>>(new GetCompaniesQuery(), cancellationToken);

    public async Task<CompanyDto> OpenAsync(Guid companyId, CancellationToken cancellationToken = default)
    {
        // Fetches all companies and matches by id. An unknown id throws before the selector or the
        // current company are touched.
        var company = (await GetCompaniesAsync(cancellationToken)).FirstOrDefault(c => c.Id == companyId)
            ?? throw new InvalidOperationException("Ce dossier est introuvable.");
        // The selector is switched before CurrentCompany is set and the event is raised, so
        // subscribers that load data right away read the new company.
        _scopeSelector.Select(company.Id);
        CurrentCompany = company;
        CurrentCompanyChanged?.Invoke(this, EventArgs.Empty);
        return company;
    }

    public async Task<CompanyDto> CreateAsync(NewCompanyRequest request, CancellationToken cancellationToken = default)
    {
        // Created outside the open dossier, as the API creates it (without X-Company-Id): the handler would otherwise
        // give the new company the open dossier's id.
        var previous = CurrentCompany;
        // Guid.Empty stays selected only for the create call below.
        _scopeSelector.Select(Guid.Empty);
        CompanyDto company;
        try
        {
            company = await HandleAsync<CreateCompanyCommand, CompanyDto>(new CreateCompanyCommand(
                Name: request.Name.Trim(),
                LegalStatusId: null,
                IceNumber: NullIfEmpty(request.IceNumber),
                IfNumber: null,
                RcNumber: null,
                TpNumber: null,
                CnssNumber: null,
                Capital: null,
                BankAccount: null,
                Mobile: null,
                Phone: NullIfEmpty(request.Phone),
                Fax: null,
                Email: NullIfEmpty(request.Email),
                LogoPath: null,
                IsActive: true,
                Address: null), cancellationToken);
        }
        finally
        {
            // Restores the previous dossier whether creation succeeded or threw. With no dossier
            // open, the selector goes back to Guid.Empty.
            _scopeSelector.Select(previous?.Id ?? Guid.Empty);
        }

        // Select the new tenant while creating its fiscal year (the exercice is tenant-scoped).
        _scopeSelector.Select(company.Id);
        try
        {
            await HandleAsync<CreateExerciceCommand, ExerciceChangeDto>(new CreateExerciceCommand(
                request.ExerciceLabel, request.ExerciceStart, request.ExerciceEnd,
                CarryOverPending: false, CloseCurrent: false), cancellationToken);
        }
        catch
        {
            // If the exercice cannot be created, leave the user on the previously open dossier.
            if (previous is not null) _scopeSelector.Select(previous.Id);
            // A bare throw rethrows the original exception with its stack trace. The company
            // already exists at this point; only the CurrentCompany update and the event are
            // skipped.
            throw;
        }

        // Reached only when both the company and its exercice were created, and the selector
        // already points at the new company.
        CurrentCompany = company;
        CurrentCompanyChanged?.Invoke(this, EventArgs.Empty);
        return company;
    }

    private async Task<TResult> HandleAsync<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        using var scope = _scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>();
        return await handler.HandleAsync(input, cancellationToken);
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and anything else is trimmed: " abc " gives
    /// "abc", and "   " gives null.
    /// </summary>
    private static string? NullIfEmpty(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
