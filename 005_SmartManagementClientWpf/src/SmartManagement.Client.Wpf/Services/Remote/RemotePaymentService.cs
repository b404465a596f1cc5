/*
 * Fetches open items for a thirdId and settles invoices. Settlement does not use the typed
 * helpers, so it can turn a server problem-details response into an exception that carries the
 * server's message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="IPaymentService"/> consommé depuis une instance distante — même contrat
/// (<see cref="SettleInvoicesCommand"/>) ; le service ne fait que sérialiser/désérialiser
/// (pas de logique propre).
/// </summary>
internal sealed class RemotePaymentService(HttpClient httpClient) : IPaymentService
{
    public async Task<IReadOnlyList<OpenItemDto>> GetOpenItemsAsync(Guid thirdId, CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<OpenItemDto>>($"api/open-items/{thirdId}", cancellationToken);

    public async Task<PaymentDto> SettleAsync(SettleInvoicesCommand command, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync("api/payments/settle", command, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // MediaType leaves out parameters, so "application/problem+json; charset=utf-8" still
            // matches.
            if (response.Content.Headers.ContentType?.MediaType == "application/problem+json")
            {
                var problem = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken);
                // A string detail becomes the exception message; for example, detail "X" throws
                // InvalidOperationException("X"). A missing or null detail falls through to
                // EnsureSuccessStatusCode, which throws HttpRequestException for the failed
                // status.
                if (problem.TryGetProperty("detail", out var detail) && detail.GetString() is { } message)
                {
                    throw new InvalidOperationException(message);
                }
            }

            response.EnsureSuccessStatusCode();
        }

        // A successful response whose body deserializes to null is reported as an error instead of
        // returning null.
        return await response.Content.ReadFromJsonAsync<PaymentDto>(cancellationToken)
            ?? throw new InvalidOperationException("Le serveur n'a pas renvoyé le règlement.");
    }
}
