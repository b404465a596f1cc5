namespace SmartManagement.Client.Wpf.Services.Inventory;

/// <summary>
/// An inventory sheet read back from an inventory file.
/// </summary>
/// <param name="WarehouseId">Warehouse the file was generated for, when recorded on the sheet.</param>
/// <param name="GeneratedAt">When the file was generated, when recorded.</param>
/// <param name="Lines">The data rows of the sheet, in sheet order.</param>
public sealed record InventoryFile(
    Guid? WarehouseId,
    DateTime? GeneratedAt,
    IReadOnlyList<InventoryFileLine> Lines);

/// <summary>One data row of an inventory sheet (one product to count).</summary>
/// <param name="Row">Row number in the sheet, for traceability in errors.</param>
/// <param name="Code">Product code (reference).</param>
/// <param name="Designation">Product designation.</param>
/// <param name="StockQuantity">Stock quantity from the file, or null when blank.</param>
/// <param name="CountedText">Counted value as read from the sheet. Empty when the cell is blank.</param>
/// <param name="CountedQuantity">Numeric quantity for a valid <paramref name="CountedText"/>, else null.</param>
/// <param name="Observation">Observation cell text.</param>
public sealed record InventoryFileLine(
    int Row,
    string Code,
    string Designation,
    decimal? StockQuantity,
    string CountedText,
    decimal? CountedQuantity,
    string Observation)
{
    /// <summary>True when the counted cell holds a quantity (blank cells carry no count).</summary>
    public bool IsCounted => CountedText.Length > 0;
}
