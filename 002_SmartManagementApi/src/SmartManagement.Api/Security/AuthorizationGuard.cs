using SmartManagement.Application.Security;

namespace SmartManagement.Api.Security;

/// <summary>
/// Tient lieu d'authentification : le jeton « Bearer » d'une session vivante remplit <see cref="SecuritySession"/>,
/// sans quoi la requête reçoit 401. Restent ouverts les appels que le client fait sans session : la connexion,
/// la déconnexion et /api/health. Les connexions refusées passent par <see cref="ISecurityThrottle"/>.
/// </summary>
public sealed class AuthorizationGuard(RequestDelegate next)
{
    private const string LoginPath = "/api/auth/login";
    private static readonly string[] OpenPaths = [LoginPath, "/api/auth/logout", "/api/health"];

    public async Task InvokeAsync(HttpContext context, SecuritySession session, IAccountService accounts, ISecurityThrottle throttle)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            session.Token = authorization["Bearer ".Length..].Trim();

        var path = context.Request.Path.Value?.TrimEnd('/') ?? string.Empty;
        if (!OpenPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            session.Account = await accounts.CurrentAsync(context.RequestAborted);
        else if (path.Equals(LoginPath, StringComparison.OrdinalIgnoreCase))
        {
            await throttle.EnsureAllowedAsync(context.RequestAborted);
            try
            {
                await next(context);
            }
            catch (UnauthorizedAccessException)
            {
                await throttle.RecordFailureAsync(context.RequestAborted);
                throw;
            }
            return;
        }

        await next(context);
    }
}
