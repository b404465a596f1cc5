namespace SmartManagement.Domain.Enums;

/// <summary>
/// Classification hiérarchique d'un tiers commercial (client ou fournisseur).
/// Permet de rattacher plusieurs comptes (succursales, sièges) à un même tiers principal.
/// </summary>
public enum ThirdCategory
{
    /// <summary>Tiers principal (ou tiers autonome sans notion de rattachement).</summary>
    Root = 0,

    /// <summary>Compte rattaché à un tiers principal (via <c>ParentId</c>).</summary>
    Sub = 1
}
