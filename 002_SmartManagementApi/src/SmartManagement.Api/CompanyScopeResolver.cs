using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Api;

/// <summary>
/// Le dossier et l'utilisateur d'une requête (un objet par requête) : le dossier de la configuration tant que
/// <see cref="Security.CompanyScopeGuard"/> n'a pas choisi celui de l'en-tête X-Company-Id ; l'utilisateur est
/// celui de la session ouverte par le jeton de la requête.
/// </summary>
public sealed class CompanyScopeResolver(Guid companyId, SecuritySession session) : ICompanyScopeProvider, ICompanyScopeSelector
{
    public Guid CurrentCompanyId { get; private set; } = companyId;

    public string CurrentUserId => session.Account?.UserName ?? string.Empty;

    public void Select(Guid companyId) => CurrentCompanyId = companyId;
}
