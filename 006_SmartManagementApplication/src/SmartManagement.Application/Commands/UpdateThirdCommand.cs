/*
 * Defines every editable field of a third party and the handler that applies them. The handler
 * loads the third and treats one from another company as not found. It checks the ICE, bank
 * account number and email before any setter runs. It then overwrites each group of fields,
 * replaces the addresses, saves, and maps the in-memory entity to a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// DiscountRate and PaymentTermId default to null, so callers can leave them out; the handler still
/// passes them to their setters.
/// </summary>
public sealed record UpdateThirdCommand(
    Guid Id,
    string Name,
    ThirdCategory Category,
    Guid? ParentId,
    Guid? FamilyId,
    Guid? LegalStatusId,
    string? Ice,
    string? TaxIdentifier,
    string? TradeRegister,
    string? PatentNumber,
    string? CnssNumber,
    decimal? Capital,
    Guid? BankId,
    BankAccount? BankAccount,
    string? Phone,
    string? Mobile,
    string? Fax,
    string? Email,
    string? WebSite,
    Guid? CommercialId,
    bool IsExempt,
    decimal? GuaranteedCredit,
    string? Observation,
    IReadOnlyList<Address> Addresses,
    decimal? DiscountRate = null,
    Guid? PaymentTermId = null);

public sealed class UpdateThirdCommandHandler(IThirdRepository repository, ICompanyScopeProvider companyScope)
    : IHandler<UpdateThirdCommand, ThirdDto>
{
    public async Task<ThirdDto> HandleAsync(
        UpdateThirdCommand command,
        CancellationToken cancellationToken = default)
    {
        var third = await repository.GetByIdAsync(command.Id, cancellationToken);
        // A missing third and one owned by another company raise the same error, so a caller
        // cannot tell them apart.
        if (third is null || third.CompanyId != companyScope.CurrentCompanyId)
            throw new DomainException("Third not found.");

        // The check runs before any change to the entity, so invalid identifiers stop the update
        // with nothing modified.
        MoroccanIdentifiers.Ensure(command.Ice, command.BankAccount?.AccountNumber, command.Email);
        third.UpdateName(command.Name);
        // The command has no accounting code, so the third's current code is passed back
        // unchanged.
        third.SetDetails(command.LegalStatusId, third.AccountingCode);
        third.SetClassification(command.Category, command.ParentId, command.FamilyId);
        third.SetLegalIdentifiers(command.Ice, command.TaxIdentifier, command.TradeRegister,
            command.PatentNumber, command.CnssNumber, command.Capital);
        // The bank account can be null; ThirdSupport.CompactRib receives it as is, and its result
        // is stored with the bank id.
        third.SetBank(command.BankId, ThirdSupport.CompactRib(command.BankAccount));
        third.SetContactInfo(command.Phone, command.Mobile, command.Fax, command.Email, command.WebSite);
        third.SetCommercialTerms(command.CommercialId, command.IsExempt, command.GuaranteedCredit);
        third.SetDefaultDiscount(command.DiscountRate);
        third.SetPaymentTerm(command.PaymentTermId);
        third.SetObservation(command.Observation);
        // Null addresses are turned into an empty list, which removes all of the third's current
        // addresses.
        third.ReplaceAddresses(command.Addresses ?? []);
        await repository.SaveAsync(third, cancellationToken);
        return third.ToDto();
    }
}
