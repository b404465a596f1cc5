using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// An item that can be bought, sold and held in stock, with its tariffs
/// (<see cref="ProductPriceTier"/>, objet de valeur) and the warehouses where it is managed.
/// </summary>
public sealed class Product : CompanyScopedAggregateRoot
{
    /// <summary>La longueur maximale d'un compte comptable (métier : 20).</summary>
    public const int AccountMaxLength = 20;

    /// <summary>
    /// Code article (obligatoire). It identifies the item — for instance on an invoice line.
    /// </summary>
    public string Code { get; private set; } = null!;

    /// <summary>Reference — the supplier's or the manufacturer's code.</summary>
    public string? Reference { get; private set; }

    /// <summary>Designation (obligatoire).</summary>
    public string Designation { get; private set; } = null!;

    /// <summary>Long description.</summary>
    public string? Description { get; private set; }

    /// <summary>Bar code, read to find the item.</summary>
    public string? BarCode { get; private set; }

    /// <summary>Relative path of the product image (banque d'images).</summary>
    public string? ImagePath { get; private set; }

    /// <summary>Cycle de vie de l'article — seul un article actif s'utilise.</summary>
    public ProductStatus Status { get; private set; }

    /// <summary>Nature de l'article — standard, consigne de retour ou sur mesure.</summary>
    public ProductCategory Category { get; private set; }

    /// <summary>Client pour lequel l'article est fabriqué — uniquement s'il est sur mesure.</summary>
    public Guid? CustomerId { get; private set; }

    /// <summary>Famille de l'article (objet de valeur référencé).</summary>
    public Guid? FamilyId { get; private set; }

    /// <summary>Unité de mesure (objet de valeur référencé).</summary>
    public Guid? UnitId { get; private set; }

    /// <summary>Conditionnement par défaut (objet de valeur référencé).</summary>
    public Guid? PackagingId { get; private set; }

    /// <summary>La quantité de base par conditionnement — 0.5 pour un verre à demi rempli.</summary>
    public decimal? PackagingQuantity { get; private set; }

    /// <summary>Compte général d'achat — repris sur les lignes d'achat de l'article.</summary>
    public string? PurchaseAccount { get; private set; }

    /// <summary>Compte général de vente — repris sur les lignes de vente de l'article.</summary>
    public string? SalesAccount { get; private set; }

    /// <summary>Nature du prix saisi — HT, TTC ou HT recalculé.</summary>
    public PriceType PriceType { get; private set; }

    /// <summary>Code TVA repris sur les documents — référence du taux fiscal.</summary>
    public Guid? VatId { get; private set; }

    /// <summary>La grille tarifaire partagée — voir <see cref="PriceTiers"/> puis
    /// <see cref="GetUnitPrice"/> pour le prix à une quantité donnée.</summary>
    public ProductPrices Prices { get; private set; } = ProductPrices.Zero;

    /// <summary>Le coût moyen unitaire pondéré.</summary>
    public decimal Cmup { get; private set; }

    private readonly List<ProductPriceTier> _priceTiers = new();
    public IReadOnlyList<ProductPriceTier> PriceTiers => _priceTiers.AsReadOnly();

    /// <summary>Gérer les stocks — sans elle l'article se vend sans qu'aucune quantité soit tenue.</summary>
    public bool HasStockManagement { get; private set; }

    /// <summary>
    /// La quantité en stock, remplacée par <see cref="RestoreStock"/> ou
    /// <see cref="RestoreInventory"/>.
    /// </summary>
    public decimal Stock { get; private set; }

    /// <summary>En dessous, l'article est à réapprovisionner.</summary>
    public decimal? MinimumStock { get; private set; }

    /// <summary>Au-dessus, il y en a trop — on freine l'approvisionnement.</summary>
    public decimal? MaximumStock { get; private set; }

    private readonly List<Guid> _warehouseIds = new();

    /// <summary>Les entrepôts où l'article se gère.</summary>
    public IReadOnlyList<Guid> WarehouseIds => _warehouseIds.AsReadOnly();

    /// <summary>L'entrepôt livré par défaut, parmi ceux où l'article se gère.</summary>
    public Guid? DefaultWarehouseId { get; private set; }

    /// <summary>
    /// Choisit l'entrepôt livré par défaut — il doit faire partie des entrepôts où
    /// l'article se gère.
    /// </summary>
    public void SetDefaultWarehouse(Guid? warehouseId)
    {
        if (warehouseId is { } id && !_warehouseIds.Contains(id))
            throw new DomainException("L'entrepôt par défaut doit être affecté à l'article.");

        DefaultWarehouseId = warehouseId;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>
    /// Remplace les entrepôts où l'article se gère — et remet l'entrepôt par défaut dans
    /// cette liste, au premier à défaut.
    /// </summary>
    public void ReplaceWarehouses(IEnumerable<Guid> warehouseIds)
    {
        var ids = warehouseIds.ToList();
        if (ids.Contains(Guid.Empty))
            throw new DomainException("L'entrepôt est obligatoire.");
        if (ids.Distinct().Count() != ids.Count)
            throw new DomainException("Un entrepôt ne peut pas être affecté deux fois.");

        _warehouseIds.Clear();
        _warehouseIds.AddRange(ids);

        if (DefaultWarehouseId is not { } historique || !ids.Contains(historique))
            DefaultWarehouseId = ids.Count > 0 ? ids[0] : null;

        MarkUpdated(UpdatedBy);
    }

    /// <summary>Condition de garantie — « annuelle premier porteur », par ex.</summary>
    public string? Warranty { get; private set; }

    public string? Observation { get; private set; }

    public ProductSpecifications Specifications { get; private set; } = ProductSpecifications.None;

    /// <summary>Version tag of the stored product.</summary>
    public string? Etag { get; private set; }

    private Product()
    {
    }

    public Product(Guid companyId, string code, string designation)
        : base(companyId)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("Le code de l'article est obligatoire.");

        Code = code.Trim();
        SetDesignation(designation);
        Status = ProductStatus.Active;
        Category = ProductCategory.Standard;
        PriceType = PriceType.WithoutTax;
    }

    public Product(Guid id, Guid companyId, string code, string designation, string? etag)
        : this(companyId, code, designation)
    {
        Id = id;
        Etag = etag;
    }

    /// <summary>
    /// Replays the audit stamps recorded when the product was originally created and last
    /// changed, rather than the instant of the call.
    /// </summary>
    public void RestoreAudit(DateTime createdAt, DateTime updatedAt, string? createdBy, string? updatedBy)
    {
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        CreatedBy = createdBy;
        UpdatedBy = updatedBy;
    }

    /// <summary>Sets the audit author.</summary>
    public void SetCreatedBy(string? userId) => SetAudit(userId);

    /// <summary>Sets who last changed the product.</summary>
    public void SetUpdatedBy(string? userId) => MarkUpdated(userId);

    public void SetDesignation(string designation)
    {
        if (string.IsNullOrWhiteSpace(designation))
            throw new DomainException("La désignation de l'article est obligatoire.");

        Designation = designation.Trim();
        MarkUpdated(UpdatedBy);
    }

    /// <summary>Règle la fiche — chaque champ vide retombe à rien.</summary>
    public void SetIdentification(string? reference, string? description, string? barCode, string? imagePath)
    {
        Reference = Clean(reference);
        Description = Clean(description);
        BarCode = Clean(barCode);
        ImagePath = Clean(imagePath);
        MarkUpdated(UpdatedBy);
    }

    /// <summary>
    /// Passe l'article en actif ou en obsolète.
    /// </summary>
    public void SetStatus(ProductStatus status)
    {
        if (!Enum.IsDefined(status))
            throw new DomainException($"Unknown product status '{status}'.");

        Status = status;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>
    /// Classe l'article — sa nature, sa famille, son unité et son conditionnement ; le
    /// client n'est gardé que pour un article sur mesure.
    /// </summary>
    public void SetClassification(ProductCategory category, Guid? customerId, Guid? familyId, Guid? unitId, Guid? packagingId)
    {
        if (!Enum.IsDefined(category))
            throw new DomainException($"Unknown product category '{category}'.");
        if (category == ProductCategory.Customized && customerId is null)
            throw new DomainException("Un article sur mesure doit indiquer le client pour lequel il est fabriqué.");

        Category = category;
        CustomerId = category == ProductCategory.Customized ? customerId : null;
        FamilyId = familyId;
        UnitId = unitId;
        PackagingId = packagingId;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>
    /// La quantité que contient le conditionnement par défaut — 0.5 pour un verre à demi
    /// rempli, 1 pour un article vendu à l'unité. Nul quand l'article n'a pas de
    /// conditionnement ; sinon positive, quatre décimales au plus.
    /// </summary>
    public void SetPackagingQuantity(decimal? quantity)
    {
        if (quantity is { } q && (q <= 0 || decimal.Round(q, 4) != q))
            throw new DomainException("La quantité par conditionnement doit être positive (quatre décimales maximum).");

        PackagingQuantity = quantity;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>Les deux comptes généraux de l'article — l'achat et la vente.</summary>
    public void SetAccounting(string? purchaseAccount, string? salesAccount)
    {
        var purchase = Clean(purchaseAccount);
        var sales = Clean(salesAccount);
        if (purchase?.Length > AccountMaxLength || sales?.Length > AccountMaxLength)
            throw new DomainException($"Un compte comptable ne doit pas dépasser {AccountMaxLength} caractères.");

        PurchaseAccount = purchase;
        SalesAccount = sales;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>
    /// Calcule les prix de l'article à partir du prix d'achat, de la logistique, de la
    /// valeur saisie et du taux de TVA.
    /// </summary>
    public void SetPricing(PriceType priceType, decimal buyingPrice, decimal logisticsPrice,
        decimal value, Guid? vatId, decimal vatRate)
    {
        Prices = ProductPrices.Compute(priceType, buyingPrice, logisticsPrice, value, vatRate);
        PriceType = priceType;
        VatId = vatId;
        // Tant que le stock est nul, le CMUP prend le coût de revient ; ensuite il n'en
        // suit plus les changements.
        if (Stock == 0)
            Cmup = Prices.CostPrice;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>Replace les prix et le CMUP tels quels, sans les recalculer comme le fait
    /// SetPricing.</summary>
    public void RestorePricing(PriceType priceType, Guid? vatId, ProductPrices prices, decimal cmup)
    {
        PriceType = priceType;
        VatId = vatId;
        Prices = prices;
        Cmup = cmup;
    }

    /// <summary>
    /// Remplace la grille tarifaire d'un coup — chaque tarif est une valeur, pas une
    /// entité à part.
    /// </summary>
    public void ReplacePriceTiers(IEnumerable<ProductPriceTier> tiers)
    {
        var list = tiers.ToList();
        foreach (var tier in list)
        {
            if (tier.MinimumQuantity <= 0)
                throw new DomainException("La quantité minimale d'un tarif doit être supérieure à 0.");
            if (tier.WithoutTaxPrice < 0)
                throw new DomainException("Le prix d'un tarif ne peut pas être négatif.");
        }
        if (list.GroupBy(t => (t.CustomerFamilyId, t.MinimumQuantity)).Any(g => g.Count() > 1))
            throw new DomainException("Deux tarifs ont la même famille de clients et la même quantité minimale.");

        _priceTiers.Clear();
        _priceTiers.AddRange(list
            .Select(t => t.Id == Guid.Empty ? t with { Id = Guid.NewGuid() } : t)
            .OrderBy(t => t.CustomerFamilyId)
            .ThenBy(t => t.MinimumQuantity));

        MarkUpdated(UpdatedBy);
    }

    /// <summary>Le prix unitaire pour une famille de clients et une quantité — le prix de
    /// vente par défaut quand aucun tarif ne s'applique.</summary>
    public decimal GetUnitPrice(Guid? customerFamilyId, decimal quantity) =>
        ProductPriceTier.UnitPrice(_priceTiers, customerFamilyId, quantity, Prices.WithoutTaxPrice);

    /// <summary>Active la gestion de stock, avec les seuils (optionnels).</summary>
    public void SetStockManagement(bool hasStockManagement, decimal? minimumStock, decimal? maximumStock)
    {
        if (minimumStock < 0 || maximumStock < 0)
            throw new DomainException("Les stocks minimum et maximum ne peuvent pas être négatifs.");
        if (minimumStock is { } minimum && maximumStock is { } maximum && minimum > maximum)
            throw new DomainException("Le stock minimum ne peut pas dépasser le stock maximum.");

        HasStockManagement = hasStockManagement;
        MinimumStock = hasStockManagement ? minimumStock : null;
        MaximumStock = hasStockManagement ? maximumStock : null;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>Replaces the stock quantity as given, without recomputing it and without
    /// marking the product as updated.</summary>
    public void RestoreStock(decimal stock)
    {
        Stock = stock;
    }

    /// <summary>Replaces the stock and its CMUP together, in one go.</summary>
    public void RestoreInventory(decimal stock, decimal cmup)
    {
        Stock = stock;
        Cmup = cmup;
        MarkUpdated(UpdatedBy);
    }

    public void SetSpecifications(ProductSpecifications specifications)
    {
        Specifications = specifications ?? ProductSpecifications.None;
        MarkUpdated(UpdatedBy);
    }

    /// <summary>Sets the warranty and the observation.</summary>
    public void SetAdditionalInfo(string? warranty, string? observation)
    {
        Warranty = Clean(warranty);
        Observation = Clean(observation);
        MarkUpdated(UpdatedBy);
    }

    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
