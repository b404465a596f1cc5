/*
 * Row for a warehouse of one company, with code, name, optional location and a default flag.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class WarehouseEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Location { get; set; }
    public bool IsDefault { get; set; }
}
