/*
 * Keeps a company's identity, registration numbers, capital, bank account, contact details,
 * address and active flag in one aggregate root. The first constructor creates a new company: it
 * checks name, code and capital, keeps a supplied id only when it is not Guid.Empty, and hands
 * createdBy to the base audit helper. The second rebuilds a stored company by passing id and audit
 * values to the base, with no checks. UpdateProfile checks name and capital again, trims the text
 * and turns blank optional fields into null, then marks the aggregate updated. Deactivate can only
 * clear IsActive.
 */
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Domain.Entities;

public sealed class Company : AggregateRoot
{
    public string Name { get; private set; }

    public string Code { get; private set; }

    public ReferenceData LegalStatus { get; private set; }

    public string? IceNumber { get; private set; }

    public string? RcNumber { get; private set; }

    public string? IfNumber { get; private set; }

    public string? TpNumber { get; private set; }

    public string? CnssNumber { get; private set; }

    public decimal? Capital { get; private set; }

    public BankAccount? BankAccount { get; private set; }

    public string? Mobile { get; private set; }

    public string? Phone { get; private set; }

    public string? Fax { get; private set; }

    public string? Email { get; private set; }

    public string? LogoPath { get; private set; }

    public bool IsActive { get; private set; }

    public Address? Address { get; private set; }

    public Company(
        string name,
        string code,
        ReferenceData legalStatus,
        string? iceNumber,
        string? rcNumber,
        string? ifNumber,
        string? tpNumber,
        string? cnssNumber,
        decimal? capital,
        BankAccount? bankAccount,
        string? mobile,
        string? phone,
        string? fax,
        string? email,
        string? logoPath,
        bool isActive,
        Address? address,
        string? createdBy,
        Guid? id = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("Company name is required.");
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            throw new DomainException("Company code is required.");
        }

        // A null capital passes, because comparing a null decimal? with 0 is false; only values
        // below zero such as -1 are rejected.
        if (capital < 0)
        {
            throw new DomainException("Company capital cannot be negative.");
        }

        if (id.HasValue)
        {
            var value = id.Value;
            // A Guid.Empty id is ignored, so Id keeps whatever value the base gave it.
            if (value != Guid.Empty)
            {
                Id = value;
            }
        }

        // Values are stored exactly as passed here, with no trimming and no blank-to-null step.
        Name = name;
        Code = code;
        LegalStatus = legalStatus;
        IceNumber = iceNumber;
        RcNumber = rcNumber;
        IfNumber = ifNumber;
        TpNumber = tpNumber;
        CnssNumber = cnssNumber;
        Capital = capital;
        BankAccount = bankAccount;
        Mobile = mobile;
        Phone = phone;
        Fax = fax;
        Email = email;
        LogoPath = logoPath;
        IsActive = isActive;
        Address = address;

        SetAudit(createdBy);
    }

    /// <summary>
    /// Rebuilds a stored company. Id and the four audit values go to the base, and fields are
    /// copied without any checks.
    /// </summary>
    public Company(
        Guid id,
        string name,
        string code,
        ReferenceData legalStatus,
        string? iceNumber,
        string? rcNumber,
        string? ifNumber,
        string? tpNumber,
        string? cnssNumber,
        decimal? capital,
        BankAccount? bankAccount,
        string? mobile,
        string? phone,
        string? fax,
        string? email,
        string? logoPath,
        bool isActive,
        Address? address,
        DateTime createdAt,
        DateTime updatedAt,
        string? createdBy,
        string? updatedBy)
        : base(id, createdAt, updatedAt, createdBy, updatedBy)
    {
        Name = name;
        Code = code;
        LegalStatus = legalStatus;
        IceNumber = iceNumber;
        RcNumber = rcNumber;
        IfNumber = ifNumber;
        TpNumber = tpNumber;
        CnssNumber = cnssNumber;
        Capital = capital;
        BankAccount = bankAccount;
        Mobile = mobile;
        Phone = phone;
        Fax = fax;
        Email = email;
        LogoPath = logoPath;
        IsActive = isActive;
        Address = address;
    }

    public void UpdateProfile(
        string name,
        string code,
        ReferenceData legalStatus,
        string? iceNumber,
        string? rcNumber,
        string? ifNumber,
        string? tpNumber,
        string? cnssNumber,
        decimal? capital,
        BankAccount? bankAccount,
        string? mobile,
        string? phone,
        string? fax,
        string? email,
        string? logoPath,
        Address? address)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException("Company name is required.");
        }

        if (capital < 0)
        {
            throw new DomainException("Company capital cannot be negative.");
        }

        // Name and code are trimmed, so "  ACME " is stored as "ACME".
        Name = name.Trim();
        Code = code.Trim();
        LegalStatus = legalStatus;
        // Normalize maps "   " to null and " 123 " to "123", for this field and the optional text
        // fields that follow.
        IceNumber = Normalize(iceNumber);
        RcNumber = Normalize(rcNumber);
        IfNumber = Normalize(ifNumber);
        TpNumber = Normalize(tpNumber);
        CnssNumber = Normalize(cnssNumber);
        Capital = capital;
        BankAccount = bankAccount;
        Mobile = Normalize(mobile);
        Phone = Normalize(phone);
        Fax = Normalize(fax);
        Email = Normalize(email);
        LogoPath = Normalize(logoPath);
        // IsActive is not a parameter, so editing the profile never changes whether the company is
        // active.
        Address = address;

        MarkUpdated();
    }

    /// <summary>
    /// The class has no method that sets IsActive back to true. A second call leaves it false and
    /// only marks the aggregate updated again.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;

        MarkUpdated();
    }

    /// <summary>Vide → null (colonne nul-autorisée), sinon la valeur rognée.</summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
