namespace SmartManagement.Api.Security;

/// <summary>Débit des appels de compte (connexion, déconnexion, session, mot de passe) par utilisateur ou poste.</summary>
public static class SecurityRateLimiting
{
    public const string AccountPolicy = "account";
    public const int AccountPermitLimit = 20;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
}
