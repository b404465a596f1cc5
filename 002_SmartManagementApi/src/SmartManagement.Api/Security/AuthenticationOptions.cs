namespace SmartManagement.Api.Security;

/// <summary>
/// Section « Authentication » : essais de connexion refusés admis d'un même poste, et durée du blocage qui suit.
/// Elle porte aussi l'administrateur créé au premier démarrage (AdministratorUserName, AdministratorPassword),
/// lu par l'Infrastructure.
/// </summary>
public sealed class AuthenticationOptions
{
    public const string SectionName = "Authentication";

    public int MaxFailedAttempts { get; set; } = 5;

    public int LockoutMinutes { get; set; } = 15;
}
