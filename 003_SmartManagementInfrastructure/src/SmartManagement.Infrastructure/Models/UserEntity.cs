/*
 * Row for a login account that AccountService reads and writes. PasswordHash holds the string
 * produced by the password hasher. Access holds one row per company and module right, which ToDto
 * regroups by company.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class UserEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid RoleId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsSalesperson { get; set; }

    public ICollection<UserAccessEntity> Access { get; set; } = [];
}
