/*
 * Holds a user's id, company, name and role, copied field by field from a User entity.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record UserDto(Guid Id, Guid CompanyId, string UserName, Guid RoleId)
{
    public static UserDto FromEntity(User user) => new(user.Id, user.CompanyId, user.UserName, user.RoleId);
}
