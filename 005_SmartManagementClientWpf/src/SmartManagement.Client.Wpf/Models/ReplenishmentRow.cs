using System;
using System.Collections.Generic;
using System.ComponentModel;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne éditable du wizard réapprovisionnement : un article suggéré, inclus/exclu, avec
/// la quantité commandée et le fournisseur choisi (ADR-024). Notifie pour que le montant et
/// « déjà sélectionnés » se recalculent au fil des saisies.
/// </summary>
public sealed class ReplenishmentRow : INotifyPropertyChanged
{
    /// <summary>
    /// A new row starts excluded until the user ticks it or picks a supplier.
    /// </summary>
    private bool _isSelected;
    private decimal? _quantity;
    private Guid _supplierId;

    /// <summary>Ligne proposée : quantité suggérée et fournisseur habituel de l'article, à cocher par l'utilisateur.</summary>
    public ReplenishmentRow(ReplenishmentLineDto line)
    {
        Line = line;
        // The suggested quantity is only a starting value, and the user may clear it to null.
        _quantity = line.SuggestedQuantity;
        // Guid.Empty stands for "no supplier chosen" when the article has no usual supplier.
        _supplierId = line.SupplierId ?? Guid.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ReplenishmentLineDto Line { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public decimal? Quantity
    {
        get => _quantity;
        set
        {
            // Amount depends only on the quantity here: 3 × 12.50 gives 37.50, and a null quantity
            // gives 0.
            if (Set(ref _quantity, value))
            {
                OnPropertyChanged(nameof(Amount));
            }
        }
    }

    public Guid SupplierId
    {
        get => _supplierId;
        set
        {
            if (!Set(ref _supplierId, value))
            {
                return;
            }

            if (value != Guid.Empty)
            {
                // Only choosing a supplier selects the row. Clearing back to Guid.Empty leaves the
                // selection as it was.
                IsSelected = true;   // choisir un fournisseur inclut l’article
            }
        }
    }

    /// <summary>Montant de la commande — quantité × prix d’achat (mis à jour en direct, FR216).</summary>
    public decimal Amount => Math.Round((Quantity ?? 0m) * Line.BuyingPrice, 2);

    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
