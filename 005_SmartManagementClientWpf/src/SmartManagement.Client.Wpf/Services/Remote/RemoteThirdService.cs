/*
 * Maps third-party management onto api/thirds. Create uses POST and update uses PUT with the
 * command's id in the path. Lists and lookups use GET, bulk import uses POST, and delete works by
 * id. Listing can be limited to one third type, and lookups are always requested for a given type.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal class RemoteThirdService : IThirdService
{
    private readonly HttpClient _httpClient;
    public RemoteThirdService(HttpClient httpClient) => _httpClient = httpClient;

    public Task<ThirdDto> CreateAsync(CreateThirdCommand command, CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<CreateThirdCommand, ThirdDto>(
            "api/thirds", command, cancellationToken);

    public Task<ThirdDto> UpdateAsync(UpdateThirdCommand command, CancellationToken cancellationToken = default)
        => _httpClient.PutAsync<UpdateThirdCommand, ThirdDto>(
            $"api/thirds/{command.Id}", command, cancellationToken);

    public async Task<IReadOnlyList<ThirdDto>> GetThirdsAsync(
        ThirdType? type,
        CancellationToken cancellationToken = default)
    {
        // A null type requests every third; otherwise the type's ToString text is sent as the type
        // parameter.
        var url = type is null ? "api/thirds" : $"api/thirds?type={type}";
        return await _httpClient.GetAsync<List<ThirdDto>>(url, cancellationToken);
    }

    /// <summary>
    /// Unlike GetThirdsAsync, the type is required here, so the lookups always come for one named
    /// type.
    /// </summary>
    public Task<ThirdCardLookupsDto> GetLookupsAsync(ThirdType type,
        CancellationToken cancellationToken = default)
        => _httpClient.GetAsync<ThirdCardLookupsDto>(
               $"api/thirds/lookups?type={type}", cancellationToken)!;

    public Task<ThirdImportResultDto> ImportAsync(ImportThirdsCommand command,
        CancellationToken cancellationToken = default)
        => _httpClient.PostAsync<ImportThirdsCommand, ThirdImportResultDto>(
            "api/thirds/import", command, cancellationToken);

    public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
        => _httpClient.DeleteIfExistsAsync($"api/thirds/{id}", cancellationToken);
}
