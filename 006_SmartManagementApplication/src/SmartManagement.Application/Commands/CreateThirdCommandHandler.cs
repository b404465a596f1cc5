/*
 * Creates a third party for the current company. It first validates the Moroccan identifiers, then
 * settles the third's code. An entered code is checked against the numbering policy and for
 * case-insensitive uniqueness; when no code is entered, one is reserved from the policy. The code
 * is resolved before the Third is built because the constructor needs it. The entity is then
 * filled through its setters, saved and mapped to a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>Traite la création d'un tiers.</summary>
public sealed class CreateThirdCommandHandler : IHandler<CreateThirdCommand, ThirdDto>
{
    private readonly IThirdRepository repository;
    private readonly INumberingPolicyRepository numberingPolicyRepository;
    /// <summary>
    /// Gives the company id used both for the numbering policy calls and as the new third's owner.
    /// </summary>
    private readonly ICompanyScopeProvider companyScope;

    public CreateThirdCommandHandler(IThirdRepository repository, INumberingPolicyRepository numberingPolicyRepository, ICompanyScopeProvider companyScope)
    {
        this.repository = repository;
        this.numberingPolicyRepository = numberingPolicyRepository;
        this.companyScope = companyScope;
    }

    public async Task<ThirdDto> HandleAsync(CreateThirdCommand command, CancellationToken cancellationToken = default)
    {
        // Validation des identifiants marocains.
        MoroccanIdentifiers.Ensure(command.Ice, command.BankAccount?.AccountNumber, command.Email);

        // Code du tiers : celui saisi s'il est fourni (doit respecter la forme et l'unicité),
        // sinon attribué automatiquement par la politique de numérotation.
        string? code = CodeSupport.Clean(command.Code);
        // When Clean yields null, the manual-code checks are skipped and a code is reserved
        // further down instead.
        if (code != null)
        {
            (var type, string prefix) = ThirdSupport.Numbering(command.Type);
            await CodeSupport.EnsureAllowedAsync(numberingPolicyRepository, companyScope.CurrentCompanyId, type, prefix, code, cancellationToken);
            // Uniqueness is checked in memory over the repository's list, ignoring case, so an
            // entered "c001" collides with an existing "C001".
            var existing = (await repository.ListAsync(cancellationToken)).FirstOrDefault(
                t => string.Equals(t.Code, code, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                throw new DomainException($"Le code « {code} » est déjà utilisé par {existing.Name}.");
            }
        }

        // The reservation runs only when no code was entered. An entered code that reaches this
        // point has passed both checks above.
        code ??= await ThirdSupport.ReserveCodeAsync(numberingPolicyRepository, companyScope.CurrentCompanyId, command.Type, cancellationToken);

        var third = new Third(companyScope.CurrentCompanyId, command.Type, code, command.Name);
        third.SetDetails(command.LegalStatusId, null);
        third.SetClassification(command.Category, command.ParentId, command.FamilyId);
        third.SetLegalIdentifiers(command.Ice, command.TaxIdentifier, command.TradeRegister, command.PatentNumber, command.CnssNumber, command.Capital);
        third.SetBank(command.BankId, ThirdSupport.CompactRib(command.BankAccount));
        third.SetContactInfo(command.Phone, command.Mobile, command.Fax, command.Email, command.WebSite);
        third.SetCommercialTerms(command.CommercialId, command.IsExempt, command.GuaranteedCredit);
        third.SetDefaultDiscount(command.DiscountRate);
        third.SetPaymentTerm(command.PaymentTermId);
        third.SetObservation(command.Observation);
        // A null address list becomes an empty array, so the entity always receives a collection.
        third.ReplaceAddresses(command.Addresses ?? Array.Empty<Address>());

        // Saving happens only after every earlier step, so an exception thrown before this line
        // leaves nothing saved by this handler.
        await repository.SaveAsync(third, cancellationToken);
        return ThirdMapping.ToDto(third);
    }
}
