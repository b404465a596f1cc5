/*
 * Forwards exercice operations to routes under api/exercices. Each method sends one request
 * through the typed helpers, carries ids in the path, and returns the deserialized result
 * unchanged.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="IExerciceService"/> consommé depuis une instance distante — seul l'expéditeur
/// de requêtes change ; le service ne fait que sérialiser/désérialiser (pas de logique propre).
/// </summary>
internal class RemoteExerciceService(HttpClient httpClient) : IExerciceService
{
    public async Task<IReadOnlyList<ExerciceDto>> GetExercicesAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<ExerciceDto>>("api/exercices", cancellationToken);

    /// <summary>
    /// The response body is read directly as an int.
    /// </summary>
    public Task<int> GetPendingCountAsync(Guid exerciceId, CancellationToken cancellationToken = default)
        => httpClient.GetAsync<int>($"api/exercices/{exerciceId}/pending-count", cancellationToken);

    public Task<ExerciceChangeDto> CreateAsync(CreateExerciceCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<CreateExerciceCommand, ExerciceChangeDto>("api/exercices", command, cancellationToken);

    /// <summary>
    /// The command's Id goes into the path, and only the three remaining fields form the body, as
    /// an anonymous object that keeps their property names.
    /// </summary>
    public Task<ExerciceChangeDto> CloseAsync(CloseExerciceCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, ExerciceChangeDto>(
            $"api/exercices/{command.Id}/close",
            new { command.CarryOverPending, command.NextLabel, command.NextEndDate },
            cancellationToken);

    /// <summary>
    /// The source id goes in the path and the target id in the body; the int the server returns is
    /// passed back as it is.
    /// </summary>
    public Task<int> CarryOverAsync(Guid sourceId, Guid targetId, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<object, int>($"api/exercices/{sourceId}/carry-over", new { targetId }, cancellationToken);
}
