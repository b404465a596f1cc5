using System.Net;

namespace SmartManagement.Api.Security;

/// <summary>
/// Comme le client : hors du poste lui-même (boucle locale), le serveur ne répond qu'en HTTPS.
/// </summary>
public sealed class SystemHostValidator(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (context.Request.IsHttps || remote is null || IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
            return next(context);

        return Results.Problem("Utilisez une adresse HTTPS pour accéder au serveur à distance.",
            statusCode: StatusCodes.Status403Forbidden).ExecuteAsync(context);
    }
}
