using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne éditable d'un palier tarifaire : sous-famille client, quantité
/// minimale et prix hors taxes, avec la remise, la marge et le prix de
/// vente calculés.
/// </summary>
public sealed class ProductPriceTierRow : INotifyPropertyChanged
{
    /// <summary>
    /// Sous-famille client « Tous » (identifiant vide).
    /// </summary>
    public static readonly Guid AllCustomers = Guid.Empty;

    /// <summary>
    /// Guid.Empty stands for "all customers", so a new tier applies to every customer family until
    /// one is chosen.
    /// </summary>
    private Guid _customerFamilyId = AllCustomers;
    private decimal? _minimumQuantity;
    private decimal? _withoutTaxPrice;
    private decimal? _discount;
    private decimal? _margin;
    private decimal? _price;

    /// <summary>
    /// Identifiant local de la ligne, attribué à sa création.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Sous-famille client du palier.
    /// </summary>
    public Guid CustomerFamilyId
    {
        get => _customerFamilyId;
        set => Set(ref _customerFamilyId, value);
    }

    /// <summary>
    /// Quantité à partir de laquelle le palier s'applique.
    /// </summary>
    public decimal? MinimumQuantity
    {
        get => _minimumQuantity;
        set => Set(ref _minimumQuantity, value);
    }

    /// <summary>
    /// Prix pur du palier.
    /// </summary>
    public decimal? WithoutTaxPrice
    {
        get => _withoutTaxPrice;
        // The setters never recompute Discount, Margin or Price. Those columns stay stale until
        // Refresh is called.
        set => Set(ref _withoutTaxPrice, value);
    }

    /// <summary>
    /// Remise calculée par rapport au prix de base.
    /// </summary>
    public decimal? Discount
    {
        get => _discount;
        private set => Set(ref _discount, value);
    }

    /// <summary>
    /// Marge calculée sur le coût du produit.
    /// </summary>
    public decimal? Margin
    {
        get => _margin;
        private set => Set(ref _margin, value);
    }

    /// <summary>
    /// Prix de vente TTC calculé.
    /// </summary>
    public decimal? Price
    {
        get => _price;
        private set => Set(ref _price, value);
    }

    /// <summary>
    /// Indique si le palier est totalement vide, auquel cas il est ignoré
    /// à l'enregistrement.
    /// </summary>
    public bool IsEmpty => MinimumQuantity is null && WithoutTaxPrice is null;

    /// <summary>
    /// Recalcule la remise, la marge et le prix TTC depuis le prix pur, le
    /// prix de base et le coût du produit, ou remet les trois colonnes à
    /// vide lorsque le prix pur est absent.
    /// </summary>
    public void Refresh(decimal? basePrice, decimal costPrice, decimal vatRate)
    {
        if (WithoutTaxPrice is not { } price)
        {
            // All three are cleared through their setters, so each one that held a value raises
            // its own notification.
            Discount = Margin = Price = null;
            return;
        }

        // Percent below the base price. For example, base 100 and price 90 give 10.00. A missing,
        // zero or negative base gives null, which avoids dividing by zero.
        Discount = basePrice is > 0m
            ? Math.Round((basePrice.Value - price) / basePrice.Value * 100m, 2)
            : null;
        // Percent above cost. For example, cost 60 and price 90 give 50.00. A zero or negative
        // cost gives null.
        Margin = costPrice > 0m ? Math.Round((price - costPrice) / costPrice * 100m, 2) : null;
        // vatRate is a percentage: 90 at 20 gives 108.00. This value rounds half away from zero,
        // so 12.345 becomes 12.35. Discount and margin use the default Math.Round, which rounds
        // half to even.
        Price = Math.Round(price * (1m + vatRate / 100m), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Unlike the other rows, this class has no dirty flag, so a change only raises the
    /// notification.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
