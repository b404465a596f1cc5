/*
 * Numbering starts at 1 for In, so the default value 0 matches no named member.
 */
namespace SmartManagement.Domain.Enums;

public enum StockMovementType
{
    In = 1,
    Out,
    Transfer,
    Adjustment
}
