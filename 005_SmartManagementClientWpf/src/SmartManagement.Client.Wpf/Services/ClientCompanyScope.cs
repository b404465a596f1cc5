using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// Dossier ouvert sur le poste : choisi par le service d'espace de travail à l'ouverture d'un dossier, lu par les
/// droits (<see cref="ClientAccess"/>), par les repositories en mono-poste et par l'en-tête <c>X-Company-Id</c> en
/// multi-poste. Une seule instance tient les deux rôles.
/// </summary>
public sealed class ClientCompanyScope(SecuritySession session) : ICompanyScopeProvider, ICompanyScopeSelector
{
    private Guid _companyId;

    /// <summary>Dossier ouvert ; <see cref="Guid.Empty"/> tant qu'aucun ne l'est.</summary>
    public Guid CurrentCompanyId => _companyId;

    /// <summary>Utilisateur connecté, tel qu'il signe ses créations et modifications.</summary>
    public string CurrentUserId => session.Account?.UserName ?? string.Empty;

    public void Select(Guid companyId) => _companyId = companyId;
}
