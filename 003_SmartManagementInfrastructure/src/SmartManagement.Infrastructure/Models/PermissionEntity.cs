/*
 * Pairs a role with one permission name; the entity has no Id of its own.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PermissionEntity
{
    public Guid RoleId { get; set; }
    public string Name { get; set; }
}
