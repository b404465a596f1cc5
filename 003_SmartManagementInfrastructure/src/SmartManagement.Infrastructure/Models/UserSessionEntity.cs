/*
 * Holds a session by its token hash, tied to a user, with an expiry.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class UserSessionEntity
{
    public string TokenHash { get; set; }
    public Guid UserId { get; set; }
    public DateTime ExpiresAt { get; set; }
}
