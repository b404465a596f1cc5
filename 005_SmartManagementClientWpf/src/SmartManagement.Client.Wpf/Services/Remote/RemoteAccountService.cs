/*
 * Implements the account and security operations as calls to the server's HTTP API. Each method
 * sends one request to an api/auth or api/accounts route and passes the response to Check. Check
 * throws InvalidOperationException with a readable message whenever the status is not a success.
 * Methods that return data go through Read, which checks the response, deserializes its JSON body
 * and then disposes it. Methods with no result dispose the response with using and only check it.
 * Check is internal static so the other remote services reuse the same error mapping.
 */
using System.Net.Http;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.Services.Remote;

internal sealed record CompanyArchiveContentRequest(byte[] Content);

/// <summary>Client HTTP des opérations de compte et de sécurité.</summary>
internal sealed class RemoteAccountService : IAccountService
{
    private readonly HttpClient _http;

    public RemoteAccountService(HttpClient http) { _http = http; }

    /// <summary>
    /// Read disposes the response whether checking or deserialization fails. A body that
    /// deserializes to null becomes an exception, so callers never receive a null T.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            await Check(response, ct);
            return await response.Content.ReadFromJsonAsync<T>(ct)
                ?? throw new InvalidOperationException("Réponse de sécurité vide.");
        }
    }

    /// <summary>Vérifie la réponse HTTP et remonte le détail (ProblemDetails) du serveur.</summary>
    internal static async Task Check(HttpResponseMessage response, CancellationToken ct)
    {
        // On success, returns without reading the body, so the caller can still deserialize it.
        if (response.IsSuccessStatusCode) return;
        string? detail = null;
        try
        {
            // A body that is not valid JSON throws JsonException, which is swallowed. The detail
            // then stays null and the status-based message below is used instead.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // The server's message is used only when the root is an object with a detail property.
            // A JSON null detail gives a null string and falls back the same way.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("detail", out var value))
                detail = value.GetString();
        }
        catch (JsonException) { }

        // The specific codes are tested before the range check. For example, 404 gives the
        // not-found text, 503 is at least 500 and gives the server-error text, and 401 gives the
        // generic text with the code.
        throw new InvalidOperationException(detail ?? response.StatusCode switch
        {
            HttpStatusCode.NotFound => "Élément introuvable sur le serveur (il a peut-être été supprimé).",
            HttpStatusCode.Conflict => "Cet élément a été modifié entre-temps par un autre utilisateur : rechargez-le.",
            HttpStatusCode.TooManyRequests => "Trop de tentatives : réessayez dans une minute.",
            var code when code >= HttpStatusCode.InternalServerError => $"Erreur du serveur ({(int)response.StatusCode}) : consultez son journal.",
            var code => $"Erreur de connexion ({(int)code}).",
        });
    }

    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
        => await Read<LoginResult>(await _http.PostAsJsonAsync("api/auth/login", request, cancellationToken), cancellationToken);

    public async Task<AccountDto> CurrentAsync(CancellationToken cancellationToken = default)
        => await Read<AccountDto>(await _http.GetAsync("api/auth/me", cancellationToken), cancellationToken);

    public async Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken cancellationToken = default)
        => await Read<List<AccountDto>>(await _http.GetAsync("api/accounts", cancellationToken), cancellationToken);

    public async Task<AccountDto> SaveAsync(SaveAccountRequest request, CancellationToken cancellationToken = default)
        => await Read<AccountDto>(await _http.PostAsJsonAsync("api/accounts", request, cancellationToken), cancellationToken);

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync("api/auth/logout", null, cancellationToken);
        await Check(response, cancellationToken);
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/auth/password", request, cancellationToken);
        await Check(response, cancellationToken);
    }

    public async Task ResetPasswordAsync(Guid id, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync($"api/accounts/{id}/reset-password", null, cancellationToken);
        await Check(response, cancellationToken);
    }

    /// <summary>
    /// Always throws in this client, so callers of the remote implementation must not depend on
    /// this method.
    /// </summary>
    public Task<Guid?> ResolveCommercialAsync(Guid? requestedId, Guid? documentId, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("L'affectation du commercial est contrôlée sur le serveur.");
}
