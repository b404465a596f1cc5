/*
 * Row for a named role belonging to one company.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class RoleEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
}
