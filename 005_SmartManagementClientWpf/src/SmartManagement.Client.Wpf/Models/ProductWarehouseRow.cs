using System;
using System.ComponentModel;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne de la grille d’affectation stock ↔ entrepôts : une ligne par dépôt possible
/// pour le produit. L’affectation n’est qu’un prérequis — <c>StockQuantity</c> reste
/// le total agrégé sur la Fiche Article (ADR-018).
/// </summary>
public sealed class ProductWarehouseRow : INotifyPropertyChanged
{
    private readonly ProductWarehouseDto warehouse;

    private bool _isAssigned;
    private bool _isDefault;

    public ProductWarehouseRow(ProductWarehouseDto warehouse)
    {
        this.warehouse = warehouse;
        // The fields are copied from the DTO once. Later edits change only this row, and the DTO
        // keeps the values loaded from the server.
        _isAssigned = this.warehouse.IsAssigned;
        _isDefault = this.warehouse.IsDefault;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    // Identité & lecture — chargées depuis le serveur, non modifiables ici.

    public Guid WarehouseId => warehouse.WarehouseId;
    public string Code => warehouse.Code;
    public string Name => warehouse.Name;
    public string Location => warehouse.Location;
    public decimal OnHandQuantity => this.warehouse.OnHandQuantity;
    public decimal ReservedQuantity => this.warehouse.ReservedQuantity;
    /// <summary>
    /// This is computed on every read, not stored. For example, 10 on hand and 3 reserved gives 7.
    /// If more is reserved than on hand, the result is negative.
    /// </summary>
    public decimal AvailableQuantity => this.OnHandQuantity - this.ReservedQuantity;

    // Saisies — propagées au DTO d’enregistrement.

    public bool IsAssigned
    {
        get => this._isAssigned;
        set
        {
            // Writing back the same value raises no PropertyChanged, so a binding that echoes its
            // value does not re-notify listeners.
            if (this._isAssigned == value)
            {
                return;
            }

            this._isAssigned = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsAssigned)));
        }
    }

    public bool IsDefault
    {
        get => this._isDefault;
        set
        {
            if (this._isDefault == value)
            {
                return;
            }

            this._isDefault = value;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsDefault)));
        }
    }
}
