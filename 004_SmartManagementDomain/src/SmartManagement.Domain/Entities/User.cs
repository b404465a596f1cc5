/*
 * Holds a company-scoped login with a user name, a stored password hash and a required role id.
 * The public constructor rejects a blank name, a blank hash and Guid.Empty as the role id. The
 * rehydration constructor chains to it before setting Id, so stored rows go through the same
 * checks.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

public sealed class User : CompanyScopedAggregateRoot
{
    public string UserName { get; private set; } = null!;
    public string PasswordHash { get; private set; } = null!;

    public Guid RoleId { get; private set; }
    public Role? Role { get; private set; }

    // Parameterless constructor for EF Core
    private User() { }

    public User(Guid companyId, string userName, string passwordHash, Guid roleId) : base(companyId)
    {
        if (string.IsNullOrWhiteSpace(userName))
            throw new DomainException("User name is required.");
        if (string.IsNullOrWhiteSpace(passwordHash))
            throw new DomainException("Password hash is required.");
        if (roleId == Guid.Empty)
            throw new DomainException("RoleId is required.");

        UserName = userName.Trim();
        // The hash is stored exactly as given, without trimming, unlike UserName.
        PasswordHash = passwordHash;
        RoleId = roleId;
    }

    /// <summary>Rehydration from storage.</summary>
    public User(Guid id, Guid companyId, string userName, string passwordHash, Guid roleId)
        : this(companyId, userName, passwordHash, roleId)
    {
        Id = id;
    }
}
