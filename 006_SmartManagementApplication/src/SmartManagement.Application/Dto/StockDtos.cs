using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record StockBalanceDto(
    int ProductId,
    int WarehouseId,
    decimal Quantity,
    decimal AverageUnitCost,
    decimal TotalValue);

public sealed record StockMovementResultDto(
    Guid MovementId,
    Guid? SourceDocumentId,
    string? DocumentNumber,
    decimal Quantity,
    decimal UnitCost,
    decimal Amount,
    DateTime MovementDate);

// StockMovementDto : voir Application/Dto/StockMovementDto.cs (la forme complète, avec FromEntity).

/// <summary>
/// Ligne de sortie pour la page Mouvements de stock — combine MovementStock +
/// Product (code/nom) + Warehouse (nom). Cf. parité Junior "Mouvements de
/// stock". Le <see cref="ProductCode"/> et <see cref="WarehouseName"/> sont
/// dénormalisés pour éviter que la couche UI ait besoin des FK résolues.
/// </summary>
public sealed record StockMovementListItemDto(
    Guid Id,
    DateTime Date,
    StockMovementType Type,
    string ProductCode,
    string ProductName,
    string WarehouseName,
    string? DestinationName,
    decimal Quantity,
    decimal UnitCost,
    decimal Amount,
    string Reference,
    string? Description,
    Guid? SourceDocumentId,
    string? DocumentNumber,
    bool IsReversal);

/// <summary>
/// Résultat d'une opération de régularisation d'inventaire. Cf. parité Junior
/// <c>StockRegularizationPage</c> ("Regularisation enregistree. Mouvements
/// generes : N."). Le compte de lignes saisies est tracé pour audit, et les
/// mouvements générés (Entry/Exit) sont retournés pour permettre l'enchaînement
/// vers la page Mouvements de stock.
/// </summary>
public sealed record StockRegularizationDto(
    int CountedLines,
    IReadOnlyList<StockMovementDto> Movements);
