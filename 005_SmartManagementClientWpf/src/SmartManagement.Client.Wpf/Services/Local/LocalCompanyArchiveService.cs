/*
 * Exposes company backup, restore preview and restore. Each call gets its own DI scope and goes to
 * the handler for its command or query type. Backup takes no input, while preview and restore both
 * receive the raw archive bytes. This lets a caller preview the same content before restoring it.
 * Preview and restore run in separate scopes, so they share no scoped state.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

internal sealed class LocalCompanyArchiveService(IServiceScopeFactory scopeFactory) : ICompanyArchiveService
{
    public async Task<CompanyBackupDto> BackupCompanyAsync(CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<BackupCompanyCommand, CompanyBackupDto>>();
        return await handler.HandleAsync(new BackupCompanyCommand(), cancellationToken);
    }

    /// <summary>
    /// The bytes go into a query rather than a command, so the preview and the restore resolve
    /// different handlers for the same content.
    /// </summary>
    public async Task<CompanyRestorePreviewDto> PreviewRestoreAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<PreviewCompanyRestoreQuery, CompanyRestorePreviewDto>>();
        return await handler.HandleAsync(new PreviewCompanyRestoreQuery(content), cancellationToken);
    }

    /// <summary>
    /// Receives the same raw bytes as the preview and passes them to the restore command handler in
    /// a scope of its own.
    /// </summary>
    public async Task<CompanyRestoreDto> RestoreCompanyAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        using var scope = scopeFactory.CreateScope();
        var handler = scope.ServiceProvider.GetRequiredService<IHandler<RestoreCompanyCommand, CompanyRestoreDto>>();
        return await handler.HandleAsync(new RestoreCompanyCommand(content), cancellationToken);
    }
}
