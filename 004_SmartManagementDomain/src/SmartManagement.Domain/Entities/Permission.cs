using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Une autorisation, identifiée par un code comme <c>invoices.create</c>. Elle n'est
/// rattachée à aucune société : un rôle la porte.
/// </summary>
public sealed class Permission
{
    public string Name { get; private set; } = null!;

    private Permission()
    {
    }

    public Permission(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Permission name is required.");
        Name = name.Trim();
    }
}
