namespace SmartManagement.Application.Ports;

/// Société active du poste courant.
public interface ICompanyScopeProvider
{
    /// Identifiant de la société active.
    Guid CurrentCompanyId { get; }

    /// Identifiant de l'utilisateur courant (audit).
    string CurrentUserId { get; }
}
