/*
 * Stock position of one product in one warehouse of a company: quantity on hand, quantity
 * reserved, and average cost.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class InventoryBalanceEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public decimal OnHandQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public decimal AverageCost { get; set; }
}
