/*
 * Stores a company's named payment method and whether it is active. New methods start active, and
 * the name is checked and trimmed through Rename. The rebuilding constructor goes through the same
 * path, then replaces Id and IsActive with the stored values.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// A named way of settling a payment, such as "Chèque" or "Espèces".
/// </summary>
public sealed class PaymentMethod : CompanyScopedAggregateRoot
{
    public string Name { get; private set; }

    public bool IsActive { get; private set; }

    private PaymentMethod()
    {
    }

    public PaymentMethod(Guid companyId, string name) : base(companyId)
    {
        Rename(name);
        IsActive = true;
    }

    public PaymentMethod(Guid id, Guid companyId, string name, bool isActive) : this(companyId, name)
    {
        Id = id;
        IsActive = isActive;
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("Payment method name is required.");
        }

        Name = name.Trim();
        MarkUpdated();
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        MarkUpdated();
    }

    /// <summary>
    /// Shorthand for SetActive(false). Calling SetActive(true) makes the method active again.
    /// </summary>
    public void Deactivate() => SetActive(false);
}
