namespace SmartManagement.Application.Security;

/// <summary>
/// Création ou modification d'un compte (destiné à l'administrateur). Sans Id, la
/// commande crée un nouveau compte. Le profil Administrateur est porté par
/// l'indicateur <see cref="IsAdmin"/>.
/// </summary>
public sealed record SaveAccountRequest(
    Guid? Id,
    string UserName,
    bool IsAdmin,
    bool IsSalesperson,
    bool IsActive,
    IReadOnlyList<CompanyAccess> Companies,
    string? FullName = null,
    string? Email = null,
    string? Phone = null);
