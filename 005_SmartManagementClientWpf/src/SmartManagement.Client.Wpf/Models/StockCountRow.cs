using SmartManagement.Client.Wpf.Services.Inventory;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Ligne de l’aperçu de la saisie d’inventaire — une ligne du fichier confrontée au
/// stock courant de l’article. Un <c>record</c> : deux aperçus préparés (saisie, puis
/// verrouillage) sont comparés par valeur, ce qui rejette tout décalage de stock
/// intervenu entre les deux (FR220). Calque de CloseResultRow (ADR-026).
/// </summary>
public sealed record StockCountRow(InventoryFileLine Line, string Designation,
    decimal? CurrentStock, string Status, bool HasError)
{
    /// <summary>Ligne 1-indexée du fichier d’import — celle du message d’erreur.</summary>
    public int Row => this.Line.Row;

    public string? Code => this.Line.Code;

    /// <summary>Le stock courant que le fichier supposait.</summary>
    public decimal? FileStock => this.Line.StockQuantity;

    /// <summary>Le stock compté.</summary>
    public decimal? Counted => this.Line.CountedQuantity;

    public string? Observation => this.Line.Observation;

    /// <summary>L’écart : stock compté moins stock courant. <c>null</c> en erreur.</summary>
    public decimal? Difference =>
        this.HasError || !this.Counted.HasValue || !this.CurrentStock.HasValue
            ? null
            : this.Counted.Value - this.CurrentStock.Value;

    public bool HasDifference => this.Difference.HasValue && this.Difference.Value != 0m;

    /// <summary>Le stock a bougé depuis la confrontation du fichier — non bloquant.</summary>
    public bool StockChanged =>
        !this.HasError && this.FileStock.HasValue && this.CurrentStock.HasValue
        && this.FileStock.Value != this.CurrentStock.Value;

    /// <summary>Demande l’attention de l’opérateur : c’est ce qu’il relit avant de verrouiller.</summary>
    public bool NeedsAttention => this.HasError || this.HasDifference || this.StockChanged;
}
