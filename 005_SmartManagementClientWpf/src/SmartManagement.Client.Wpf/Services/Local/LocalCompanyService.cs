/*
 * Creates, updates and lists companies. Each call opens its own DI scope, resolves the handler for
 * its command or query type and awaits the result before the scope is disposed. Create and update
 * forward caller-built commands and need an explicit cancellation token. Listing builds an empty
 * GetCompaniesQuery and lets its token default.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

internal class LocalCompanyService(IServiceScopeFactory scopeFactory) : ICompanyService
{
    /// <summary>
    /// The command is passed through unchanged, and the handler returns the resulting CompanyDto.
    /// </summary>
    public async Task<CompanyDto> CreateAsync(CreateCompanyCommand command, CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<CreateCompanyCommand, CompanyDto>>();
        return await handler.HandleAsync(command, cancellationToken);
    }

    public async Task<CompanyDto> UpdateAsync(UpdateCompanyCommand command, CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<UpdateCompanyCommand, CompanyDto>>();
        return await handler.HandleAsync(command, cancellationToken);
    }

    /// <summary>
    /// Runs in a scope separate from create and update, so it shares no scoped instance with them.
    /// </summary>
    public async Task<IReadOnlyList<CompanyDto>> GetCompaniesAsync(CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<GetCompaniesQuery, IReadOnlyList<CompanyDto>>>();
        return await handler.HandleAsync(new GetCompaniesQuery(), cancellationToken);
    }
}
