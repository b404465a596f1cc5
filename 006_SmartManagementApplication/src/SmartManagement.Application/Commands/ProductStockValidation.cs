using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Contrôles métier d'une saisie de stock article, commune à la création et à la modification.
/// Ces règles couvrent les relations entre l'article et la répartition transmise
/// (stock inchangé, entrepôts affectés et distincts).
/// </summary>
internal static class ProductStockValidation
{
    public static void Validate(Product product, IReadOnlyList<ProductWarehouseQuantity> quantities)
    {
        // Aucune valeur client ne peut modifier le stock depuis la fiche article.
        if (quantities.Any(q => q.Quantity != q.ExpectedQuantity))
            throw new DomainException("Le stock ne peut pas être modifié depuis la fiche article. " +
                                      "Saisissez un mouvement de stock.");
        if (quantities.Select(q => q.WarehouseId).Distinct().Count() != quantities.Count)
            throw new DomainException("Chaque entrepôt ne doit apparaître qu'une seule fois.");
        if (quantities.Any(q => !product.WarehouseIds.Contains(q.WarehouseId)))
            throw new DomainException("La quantité doit être associée à un entrepôt affecté à l'article.");
        if (quantities.Any(q => q.Quantity < 0 || decimal.Round(q.Quantity, 4) != q.Quantity))
            throw new DomainException("La quantité doit être positive ou nulle, avec au maximum quatre décimales.");
        // La gestion de stock est un drapeau autonome : identifier les entrepôts n'y crée aucun comptage.
        if (!product.HasStockManagement && quantities.Any(q => q.Quantity != 0))
            throw new DomainException("Cet article ne gère pas de stock.");
    }
}
