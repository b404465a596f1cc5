/*
 * Holds one company-scoped third party: its identity, classification, legal identifiers, contact,
 * bank, commercial and payment settings, and its own lists of contacts and addresses. The public
 * constructor requires a non-blank code and name. Each group of fields then changes only through
 * its own Set method, which replaces the whole group at once and then calls MarkUpdated. Optional
 * text goes through Normalize, so blank input is stored as null rather than as empty text. The
 * rehydration constructor and RestoreAudit put back stored identity and audit values without
 * stamping a new update.
 */
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Domain.Entities;

public sealed class Third : CompanyScopedAggregateRoot
{
    public ThirdType Type { get; private set; }
    public string Code { get; private set; } = default!;
    public string Name { get; private set; } = default!;

    /// <summary>
    /// Root is the default category. Only Sub keeps a ParentId, because SetClassification clears
    /// the parent for any other category.
    /// </summary>
    public ThirdCategory Category { get; private set; } = ThirdCategory.Root;
    public Guid? ParentId { get; private set; }
    public Guid? FamilyId { get; private set; }
    public Guid? LegalStatusId { get; private set; }

    public string? Ice { get; private set; }
    public string? TaxIdentifier { get; private set; }
    public string? TradeRegister { get; private set; }
    public string? PatentNumber { get; private set; }
    public string? CnssNumber { get; private set; }
    public decimal? Capital { get; private set; }
    public string? AccountingCode { get; private set; }

    public Guid? BankId { get; private set; }
    public BankAccount? BankAccount { get; private set; }

    public string? Phone { get; private set; }
    public string? Mobile { get; private set; }
    public string? Fax { get; private set; }
    public string? Email { get; private set; }
    public string? WebSite { get; private set; }

    public Guid? CommercialId { get; private set; }
    public bool IsExempt { get; private set; }
    public decimal? GuaranteedCredit { get; private set; }

    public Guid? PaymentTermId { get; private set; }
    public decimal? DiscountRate { get; private set; }
    public string? Observation { get; private set; }

    /// <summary>
    /// The backing lists are private so that items are added only through AddContact, AddAddress or
    /// ReplaceAddresses, each of which stamps the update. AsReadOnly wraps the live list, so a
    /// caller holding Contacts or Addresses sees later changes.
    /// </summary>
    private readonly List<Contact> _contacts = new();
    public IReadOnlyList<Contact> Contacts => _contacts.AsReadOnly();

    private readonly List<Address> _addresses = new();
    public IReadOnlyList<Address> Addresses => _addresses.AsReadOnly();

    public bool IsActive { get; private set; } = true;

    // Parameterless constructor for EF Core
    private Third() { }

    /// <summary>
    /// A null, empty or whitespace code or name throws DomainException before any field is set.
    /// Both values are stored trimmed, so "  C001 " becomes "C001".
    /// </summary>
    public Third(Guid companyId, ThirdType type, string code, string name) : base(companyId)
    {
        if (string.IsNullOrWhiteSpace(code))
            throw new DomainException("Le code du tiers est obligatoire.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("Le nom ou la raison sociale est obligatoire.");
        Type = type;
        Code = code.Trim();
        Name = name.Trim();
        Category = ThirdCategory.Root;
        IsActive = true;
    }

    /// <summary>
    /// Chains to the validating constructor so that stored rows pass the same code and name checks.
    /// The assignments below run after that constructor, so the stored Id and audit values replace
    /// whatever it set.
    /// </summary>
    public Third(Guid id, Guid companyId, ThirdType type, string code, string name,
        DateTime createdAt, DateTime updatedAt, string? createdBy, string? updatedBy)
        : this(companyId, type, code, name)
    {
        Id = id;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        CreatedBy = createdBy;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Applies the same rule as the constructor: a blank name throws, and a valid name is stored
    /// trimmed.
    /// </summary>
    public void UpdateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("Le nom ou la raison sociale est obligatoire.");
        Name = name.Trim();
        MarkUpdated();
    }

    public void SetDetails(Guid? legalStatusId, string? accountingCode)
    {
        LegalStatusId = legalStatusId;
        AccountingCode = Normalize(accountingCode);
        MarkUpdated();
    }

    /// <summary>
    /// Both checks run before any assignment, so a rejected call leaves the classification
    /// unchanged. The self-link check applies even when the category is not Sub.
    /// </summary>
    public void SetClassification(ThirdCategory category, Guid? parentId, Guid? familyId)
    {
        if (category == ThirdCategory.Sub && parentId is null)
            throw new DomainException("Un compte rattaché doit indiquer le tiers principal auquel il appartient.");
        if (parentId is not null && parentId == Id)
            throw new DomainException("Un tiers ne peut pas être rattaché à lui-même.");

        Category = category;
        // A parent passed with any category other than Sub is dropped. For example, Root with
        // parent X stores ParentId as null.
        ParentId = category == ThirdCategory.Sub ? parentId : null;
        FamilyId = familyId;
        MarkUpdated();
    }

    public void SetLegalIdentifiers(string? ice, string? taxIdentifier, string? tradeRegister,
        string? patentNumber, string? cnssNumber, decimal? capital)
    {
        // A null capital passes this pattern because it is not less than 0. Zero is allowed.
        if (capital is < 0) throw new DomainException("Le capital ne peut pas être négatif.");

        Ice = Normalize(ice);
        TaxIdentifier = Normalize(taxIdentifier);
        TradeRegister = Normalize(tradeRegister);
        PatentNumber = Normalize(patentNumber);
        CnssNumber = Normalize(cnssNumber);
        Capital = capital;
        MarkUpdated();
    }

    /// <summary>
    /// All five fields are replaced together, so passing null or blank clears that field. Values
    /// are only trimmed; their format is not checked.
    /// </summary>
    public void SetContactInfo(string? phone, string? mobile, string? fax, string? email, string? webSite)
    {
        Phone = Normalize(phone);
        Mobile = Normalize(mobile);
        Fax = Normalize(fax);
        Email = Normalize(email);
        WebSite = Normalize(webSite);
        MarkUpdated();
    }

    public void SetCommercialTerms(Guid? commercialId, bool isExempt, decimal? guaranteedCredit)
    {
        // Null and zero both pass. Only a negative value is rejected.
        if (guaranteedCredit is < 0)
            throw new DomainException("Le crédit garanti ne peut pas être négatif.");

        CommercialId = commercialId;
        IsExempt = isExempt;
        GuaranteedCredit = guaranteedCredit;
        MarkUpdated();
    }

    public void SetPaymentTerm(Guid? paymentTermId)
    {
        // Guid.Empty is treated the same as "no payment term" and stored as null.
        PaymentTermId = paymentTermId == Guid.Empty ? null : paymentTermId;
        MarkUpdated();
    }

    public void SetDefaultDiscount(decimal? discountRate)
    {
        // The range is inclusive, so 0 and 100 pass and 100.01 throws. Null passes.
        if (discountRate is < 0 or > 100m)
            throw new DomainException("La remise habituelle est un pourcentage entre 0 et 100.");

        // Zero is stored as null, so "no discount" has only one stored form. For example, 0
        // becomes null and 12.5 stays 12.5.
        DiscountRate = discountRate == 0 ? null : discountRate;
        MarkUpdated();
    }

    public void SetBank(Guid? bankId, BankAccount? bankAccount)
    {
        // Both values are stored exactly as given. This method does not check that the bank id and
        // the account agree.
        BankId = bankId;
        BankAccount = bankAccount;
        MarkUpdated();
    }

    public void SetObservation(string? observation)
    {
        Observation = Normalize(observation);
        MarkUpdated();
    }

    public void AddContact(Contact contact)
    {
        // There is no duplicate check here: adding the same contact twice keeps two entries.
        _contacts.Add(contact);
        MarkUpdated();
    }

    public void AddAddress(Address address)
    {
        _addresses.Add(address);
        MarkUpdated();
    }

    public void ReplaceAddresses(IEnumerable<Address> addresses)
    {
        // The list is cleared before the new sequence is enumerated, so an empty sequence removes
        // every address.
        _addresses.Clear();
        _addresses.AddRange(addresses);
        MarkUpdated();
    }

    public void SetActiveStatus(bool isActive)
    {
        IsActive = isActive;
        MarkUpdated();
    }

    /// <summary>Restores the audit dates and authors of a third loaded from storage.</summary>
    public void RestoreAudit(DateTime createdAt, DateTime updatedAt, string? createdBy, string? updatedBy)
    {
        // Does not call MarkUpdated, so the restored UpdatedAt and UpdatedBy stay exactly as
        // loaded.
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        CreatedBy = createdBy;
        UpdatedBy = updatedBy;
    }

    public void SetCreatedBy(string? userId) => SetAudit(userId);
    public void SetUpdatedBy(string? userId) => MarkUpdated(userId);

    /// <summary>
    /// null, "" and "   " all become null, and " a " becomes "a".
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
