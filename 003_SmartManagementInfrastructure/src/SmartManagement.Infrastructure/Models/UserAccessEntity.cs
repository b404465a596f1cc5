/*
 * Grants a user, within one company, an integer rights value for one integer-coded module.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class UserAccessEntity
{
    public Guid UserId { get; set; }
    public Guid CompanyId { get; set; }
    public int Module { get; set; }
    public int Rights { get; set; }
}
