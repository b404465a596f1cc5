using System;
using System.Collections.Generic;
using System.ComponentModel;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.ViewModels.Parameters;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Promotion dans le run de saisie /admin/parametres/promotions (CDC-2 §4.7). Les dates
/// sont des DateTime pour le <c>DatePicker</c> ; les exigences de checklist (1, 4, 5,
/// 9, 22) portent la <c>Required</c> grisée dans <c>ColumnSpec</c>. Ciblage par produit,
/// famille de produits ou famille de clients, avec un taux de remise. Modèle
/// de contrat distinct d’EntityKind.Promotion (ADR-032). ADR-052.
/// </summary>
public sealed class PromotionRow : IEditableRow
{
    private Guid? _id;
    private string _name = string.Empty;
    /// <summary>
    /// New rows start at today and end one month later. From overwrites both dates with the loaded
    /// values.
    /// </summary>
    private DateTime? _startDate = DateTime.Today;
    private DateTime? _endDate = DateTime.Today.AddMonths(1);
    private Guid _productId;
    private Guid _productFamilyId;
    private Guid _customerFamilyId;
    private decimal? _discountRate;
    private bool _isDirty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id
    {
        get => _id;
        // markDirty is false so that assigning the server id after a save does not flag the row as
        // changed. IsNew is raised too because it derives from Id.
        set { if (Set(ref _id, value, markDirty: false)) OnPropertyChanged(nameof(IsNew)); }
    }

    /// <summary>Obligatoire (ColumnSpec).</summary>
    public string Name
    {
        get => _name;
        // A null value becomes an empty string, so Name is never null.
        set => Set(ref _name, value ?? string.Empty);
    }

    /// <summary>Obligatoire (onglet Promotions, ColumnSpec).</summary>
    public DateTime? StartDate
    {
        get => _startDate;
        set => Set(ref _startDate, value);
    }

    /// <summary>Obligatoire (onglet Promotions, ColumnSpec).</summary>
    public DateTime? EndDate
    {
        get => _endDate;
        set => Set(ref _endDate, value);
    }

    /// <summary>Produit — sélection parmi les produits actifs.</summary>
    public Guid ProductId
    {
        get => _productId;
        set => Set(ref _productId, value);
    }

    /// <summary>Famille de produit — l’un des deux niveaux de ciblage (ou le produit).</summary>
    public Guid ProductFamilyId
    {
        get => _productFamilyId;
        set => Set(ref _productFamilyId, value);
    }

    /// <summary>Famille de clients — l’un des deux niveaux de ciblage (ou le produit).</summary>
    public Guid CustomerFamilyId
    {
        get => _customerFamilyId;
        set => Set(ref _customerFamilyId, value);
    }

    /// <summary>Taux de remise % — obligatoire (ColumnSpec).</summary>
    public decimal? DiscountRate
    {
        get => _discountRate;
        set => Set(ref _discountRate, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        // markDirty is false here because routing IsDirty through the dirty-marking path would
        // call this setter again.
        set => Set(ref _isDirty, value, markDirty: false);
    }

    public bool IsNew => !Id.HasValue;

    /// <summary>
    /// From writes the backing fields directly, so a freshly loaded row raises no events and has
    /// IsDirty false. The dates get a midnight time. A missing target becomes Guid.Empty, so
    /// Guid.Empty means "not targeted" in this row.
    /// </summary>
    public static PromotionRow From(PromotionDto p) => new()
    {
        _id = p.Id,
        _name = p.Name,
        _startDate = p.StartDate.ToDateTime(TimeOnly.MinValue),
        _endDate = p.EndDate.ToDateTime(TimeOnly.MinValue),
        // Le nullable du DTO (exclusivité) coerce dans le champ non-nullable.
        _productId = p.ProductId ?? Guid.Empty,
        _productFamilyId = p.ProductFamilyId ?? Guid.Empty,
        _customerFamilyId = p.CustomerFamilyId ?? Guid.Empty,
        _discountRate = p.DiscountRate,
    };

    /// <summary>
    /// Returns false and raises nothing when the value is equal. Otherwise it notifies for the
    /// property first and then sets IsDirty, which notifies only on the first change.
    /// </summary>
    private bool Set<T>(ref T field, T value, bool markDirty = true, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        if (markDirty) IsDirty = true;
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
