/*
 * Keeps a company-scoped role's name and its permission list, filled with trimmed, non-blank codes
 * at construction and extended later one code at a time through AddPermission.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Un profil d'autorisations (Paramétrage → Administration → Rôles), attribué aux
/// utilisateurs. Les autorisations sont portées par le rôle, pas par l'utilisateur.
/// </summary>
public sealed class Role : CompanyScopedAggregateRoot
{
    public string Name { get; private set; } = null!;

    private readonly List<Permission> _permissions = new();

    public IReadOnlyList<Permission> Permissions => _permissions.AsReadOnly();

    private Role()
    {
    }

    public Role(Guid companyId, string name, IEnumerable<string> permissions)
        : base(companyId)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Role name is required.");

        Name = name.Trim();
        // Blank codes are silently skipped and a null sequence gives an empty list, whereas
        // AddPermission throws on a blank code; duplicates are kept, so two "invoices.create" give
        // two entries.
        _permissions.AddRange(permissions?
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => new Permission(p.Trim())) ?? []);
    }

    /// <summary>Rehydration from storage.</summary>
    public Role(Guid id, Guid companyId, string name, IEnumerable<string> permissions)
        : this(companyId, name, permissions)
    {
        // The stored id replaces the generated one after the chained constructor has checked the
        // name and built the list.
        Id = id;
    }

    public void AddPermission(string permission)
    {
        if (string.IsNullOrWhiteSpace(permission)) throw new DomainException("Permission name is required.");
        _permissions.Add(new Permission(permission.Trim()));
        // The constructor's own additions do not call MarkUpdated here; a later addition does.
        MarkUpdated();
    }
}
