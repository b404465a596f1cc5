using SmartManagement.Application.Ports;

namespace SmartManagement.Api.Security;

/// <summary>
/// Le dossier de la requête : l'en-tête X-Company-Id, que le client envoie sauf aux appels sans dossier
/// (connexion, comptes, liste et création des dossiers). Le droit d'y accéder est vérifié par l'Application.
/// </summary>
public sealed class CompanyScopeGuard(RequestDelegate next)
{
    public const string HeaderName = "X-Company-Id";

    public Task InvokeAsync(HttpContext context, ICompanyScopeSelector selector)
    {
        if (Guid.TryParse(context.Request.Headers[HeaderName], out var companyId))
            selector.Select(companyId);
        return next(context);
    }
}
