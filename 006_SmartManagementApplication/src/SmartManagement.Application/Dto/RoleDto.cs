using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Read model returned by <c>Role</c> endpoints. Includes the permission names as strings.
/// </summary>
/// <param name="Id">Unique identifier of the role.</param>
/// <param name="CompanyId">Identifier of the owning company.</param>
/// <param name="Name">Human-readable name.</param>
/// <param name="Permissions">Permission names granted to the role.</param>
public sealed record RoleDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    IReadOnlyList<string> Permissions)
{
    /// <summary>
    /// Copies the permission names into a new list, so later changes to the role's permissions do
    /// not show in this DTO. Order and any duplicates follow the entity's collection.
    /// </summary>
    public static RoleDto FromEntity(Role role) =>
        new(role.Id, role.CompanyId, role.Name, role.Permissions.Select(x => x.Name).ToList());
}
