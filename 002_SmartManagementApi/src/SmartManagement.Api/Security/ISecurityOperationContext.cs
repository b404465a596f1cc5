namespace SmartManagement.Api.Security;

/// <summary>D'où vient l'opération de sécurité en cours (connexion, session).</summary>
public interface ISecurityOperationContext
{
    /// <summary>Adresse du poste appelant, « local » hors d'une requête.</summary>
    string ClientAddress { get; }
}
