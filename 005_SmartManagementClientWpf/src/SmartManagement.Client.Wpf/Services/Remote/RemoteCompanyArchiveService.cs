/*
 * Runs the company archive operations over HTTP through a PostAsync extension on the injected
 * HttpClient, all under api/companies. Backup posts an empty body, while preview and restore wrap
 * the same archive bytes in a CompanyArchiveContentRequest.
 */
using System.Net.Http;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="ICompanyArchiveService"/> consommé depuis une instance distante — sauvegarde
/// complète et restauration en un seul appel chacune.
/// </summary>
internal sealed class RemoteCompanyArchiveService(HttpClient http) : ICompanyArchiveService
{
    /// <summary>
    /// The backup takes no input, so an empty anonymous object is posted as the body.
    /// </summary>
    public Task<CompanyBackupDto> BackupCompanyAsync(CancellationToken cancellationToken = default)
        => http.PostAsync<object, CompanyBackupDto>("api/companies/backup", new { }, cancellationToken);

    /// <summary>
    /// Uses the same request shape as RestoreCompanyAsync. Only the route and the result type
    /// differ.
    /// </summary>
    public Task<CompanyRestorePreviewDto> PreviewRestoreAsync(byte[] content, CancellationToken cancellationToken = default)
        => http.PostAsync<CompanyArchiveContentRequest, CompanyRestorePreviewDto>(
            "api/companies/restore/preview", new CompanyArchiveContentRequest(content), cancellationToken);

    /// <summary>
    /// The cancellation token is passed straight through to the HTTP call.
    /// </summary>
    public Task<CompanyRestoreDto> RestoreCompanyAsync(byte[] content, CancellationToken cancellationToken = default)
        => http.PostAsync<CompanyArchiveContentRequest, CompanyRestoreDto>(
            "api/companies/restore", new CompanyArchiveContentRequest(content), cancellationToken);
}
