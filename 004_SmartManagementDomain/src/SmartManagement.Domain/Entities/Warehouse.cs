/*
 * Holds a company-scoped warehouse with a code, name, optional location and a default flag. Both
 * constructors pass through Update, so creating and editing share one set of validation and
 * normalisation rules.
 */
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

public sealed class Warehouse : CompanyScopedAggregateRoot
{
    public string? Code { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Location { get; private set; }
    public bool IsDefault { get; private set; }

    /// <summary>
    /// Marque ou retire cet entrepôt comme entrepôt par défaut (celui du point de vente).
    /// </summary>
    public void SetDefault(bool isDefault)
    {
        // Only this instance's flag changes. No other warehouse is touched here.
        IsDefault = isDefault;
        MarkUpdated();
    }

    // Parameterless constructor for EF Core
    private Warehouse() { }

    public Warehouse(Guid companyId, string? code, string name, string? location = null) : base(companyId)
    {
        Update(code, name, location);
    }

    /// <summary>
    /// Sets Id after the chained constructor has already validated and normalised the fields
    /// through Update.
    /// </summary>
    public Warehouse(Guid id, Guid companyId, string code, string name, string? location) : this(companyId, code, name, location)
    {
        Id = id;
    }

    public void Update(string? code, string name, string? location)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new DomainException("Warehouse code is required.");
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("Warehouse name is required.");
        // The code is trimmed and upper-cased, so "  wh1 " becomes "WH1". A blank location is
        // stored as null. Code is declared nullable, but after Update succeeds it is never null.
        Code = code.Trim().ToUpperInvariant();
        Name = name.Trim();
        Location = string.IsNullOrWhiteSpace(location) ? null : location.Trim();
        MarkUpdated();
    }
}
