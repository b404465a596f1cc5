/*
 * Each request first passes an HTTPS-or-loopback check, has its body buffered, and is sent with
 * the session token and scope header through Authorize. A 401 on a call other than login or logout
 * asks SessionRenewal to renew the token that was sent. If renewal succeeds, CloneAsync builds a
 * fresh copy that is re-authorized with the session's current token and sent once more.
 */
using System.Net.Http;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// Applies the current security session to every outbound SmartManagement API request:
/// the bearer token and the X-Company-Id scope header. Company-agnostic endpoints
/// (login, logout, liveness, accounts administration, the company list/creation) are left
/// without a scope header so bootstrap flows keep working.
/// </summary>
internal sealed class SecurityHttpHandler : DelegatingHandler
{
    private readonly SecuritySession _session;
    private readonly ICompanyScopeProvider _scope;
    private readonly SessionRenewal _renewal;

    public SecurityHttpHandler(SecuritySession session, ICompanyScopeProvider scope, SessionRenewal renewal)
    {
        _session = session;
        _scope = scope;
        _renewal = renewal;
        // The handler creates its own HttpClientHandler as the next stage, so none needs to be
        // supplied when it is constructed.
        InnerHandler = new HttpClientHandler();
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var uri = request.RequestUri;
        // A null URI or any non-HTTPS scheme is refused unless the host is loopback, so plain HTTP
        // to a local server still works.
        if (uri is null || (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback))
            throw new InvalidOperationException(
                "Utilisez une adresse HTTPS pour accéder au serveur à distance.");

        // Request content is one-shot—buffer it once so a silent-renewal retry can resend it.
        if (request.Content is not null)
            await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);

        // The token is captured before sending, so renewal receives the token this request
        // actually carried even if the session's token changes meanwhile.
        var sentToken = _session.Token;
        var response = await base.SendAsync(
            Authorize(request, sentToken), cancellationToken).ConfigureAwait(false);

        // A 401 from a real session (not the login screen itself) usually means the token
        // just expired — while the operator is mid-work. Renew it silently and resend once.
        var shouldRetry = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                          && sentToken is not null && !IsAuthenticationCall(uri)
                          && await _renewal.RenewAsync(sentToken).ConfigureAwait(false);
        if (!shouldRetry) return response;

        // The first response is disposed, and the retried response reaches the caller as is. A
        // second 401 is returned without another renewal.
        response.Dispose();
        var retryClone = await CloneAsync(request, cancellationToken).ConfigureAwait(false);
        return await base.SendAsync(
            Authorize(retryClone, _session.Token), cancellationToken).ConfigureAwait(false);
    }

    private HttpRequestMessage Authorize(HttpRequestMessage request, string? token)
    {
        request.Headers.Authorization = token is null
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        // Removing the header first leaves exactly one X-Company-Id, because Add alone would
        // append a second value to a clone that already copied it.
        request.Headers.Remove("X-Company-Id");
        if (!IsCompanyAgnostic(request))
            request.Headers.Add("X-Company-Id", _scope.CurrentCompanyId.ToString());
        return request;
    }

    private static bool IsCompanyAgnostic(HttpRequestMessage request)
    {
        // Trailing slashes are trimmed, so /api/health/ still matches. Auth and accounts match
        // anywhere in the path, while companies match only the bare collection path for GET and
        // POST; PUT /api/companies/{id}, for example, still gets the header.
        var path = request.RequestUri!.AbsolutePath.TrimEnd('/');
        return path.EndsWith("/api/health", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/api/auth", StringComparison.OrdinalIgnoreCase)
               || path.Contains("/api/accounts", StringComparison.OrdinalIgnoreCase)
               || (path.EndsWith("/api/companies", StringComparison.OrdinalIgnoreCase)
                   && (request.Method == HttpMethod.Get || request.Method == HttpMethod.Post));
    }

    private static bool IsAuthenticationCall(Uri uri)
        => uri.AbsolutePath.EndsWith("/api/auth/login",
               StringComparison.OrdinalIgnoreCase)
           || uri.AbsolutePath.EndsWith("/api/auth/logout",
               StringComparison.OrdinalIgnoreCase);

    private static async Task<HttpRequestMessage> CloneAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The clone copies the method, URI, version settings, headers, a fresh byte copy of the
        // body with its content headers, and the options, so the retry matches the original.
        var clone = new HttpRequestMessage(request.Method!, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };
        foreach (var header in request.Headers)
            clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (request.Content is not null)
        {
            // Reading the bytes again is possible because SendAsync buffered the content before
            // the first send.
            var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            var content = new ByteArrayContent(bytes);
            foreach (var header in request.Content.Headers)
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            clone.Content = content;
        }

        foreach (var option in request.Options)
            ((IDictionary<string, object?>)clone.Options)[option.Key] = option.Value;

        return clone;
    }
}
