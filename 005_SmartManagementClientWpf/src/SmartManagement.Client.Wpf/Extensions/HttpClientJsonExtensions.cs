/*
 * Wraps HttpClient GET, POST and PUT so that each response is checked, read as JSON and disposed,
 * and wraps DELETE so that a missing resource still counts as success. Every status check goes
 * through CheckAsync, where 401 becomes an AuthenticationRequiredException and any other status is
 * passed to RemoteAccountService.Check.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services.Remote;

namespace SmartManagement.Client.Wpf.Extensions;

/// <summary>
/// Appels JSON de l'API par les services distants. Une réponse en erreur remonte le détail
/// (ProblemDetails) du serveur ; un refus d'authentification remonte en
/// <see cref="AuthenticationRequiredException"/>, pour que la session puisse être renouvelée.
/// </summary>
internal static class HttpClientJsonExtensions
{
    public static async Task<T> GetAsync<T>(this HttpClient http, string url, CancellationToken cancellationToken = default)
        => await ReadAsync<T>(await http.GetAsync(url, cancellationToken), cancellationToken);

    public static async Task<TResponse> PostAsync<TRequest, TResponse>(
        this HttpClient http, string url, TRequest body, CancellationToken cancellationToken = default)
        => await ReadAsync<TResponse>(await http.PostAsJsonAsync(url, body, cancellationToken), cancellationToken);

    public static async Task<TResponse> PutAsync<TRequest, TResponse>(
        this HttpClient http, string url, TRequest body, CancellationToken cancellationToken = default)
        => await ReadAsync<TResponse>(await http.PutAsJsonAsync(url, body, cancellationToken), cancellationToken);

    /// <summary>Supprime la ressource ; une ressource déjà absente (404) n'est pas une erreur.</summary>
    public static async Task DeleteIfExistsAsync(this HttpClient http, string url, CancellationToken cancellationToken = default)
    {
        using var response = await http.DeleteAsync(url, cancellationToken);
        // A 404 is treated as already deleted; every other status, 401 included, still goes
        // through the check.
        if (response.StatusCode != HttpStatusCode.NotFound)
            await CheckAsync(response, cancellationToken);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The response is disposed whether the check throws, the read fails or a value is
        // returned.
        using (response)
        {
            await CheckAsync(response, cancellationToken);
            var value = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
            // The empty-body error applies only when T can hold null (default(T) is null); for a
            // value type such as int the value that was read is returned as it is.
            return value is null && default(T) is null
                ? throw new InvalidOperationException("Le serveur a renvoyé une réponse vide.")
                : value!;
        }
    }

    /// <summary>
    /// 401 is tested first, so it never reaches RemoteAccountService.Check and always surfaces as
    /// one exception type.
    /// </summary>
    private static Task CheckAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        => response.StatusCode == HttpStatusCode.Unauthorized
            ? throw new AuthenticationRequiredException()
            : RemoteAccountService.Check(response, cancellationToken);
}
