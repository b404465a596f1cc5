/*
 * Copies a Third entity into a ThirdDto field by field, as an extension method so callers can
 * write third.ToDto().
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Mapping;

public static class ThirdMapping
{
    /// <summary>
    /// Argument order must follow the ThirdDto constructor; many neighbouring values are strings,
    /// so a swap would compile without error.
    /// </summary>
    public static ThirdDto ToDto(this Third third)
        => new(third.Id, third.CompanyId, third.Type, third.Code, third.Name, third.Category, third.ParentId,
            third.FamilyId, third.LegalStatusId, third.Ice, third.TaxIdentifier, third.TradeRegister,
            third.PatentNumber, third.CnssNumber, third.Capital, third.BankId, third.BankAccount,
            third.Phone, third.Mobile, third.Fax, third.Email, third.WebSite, third.CommercialId,
            third.IsExempt, third.GuaranteedCredit, third.Observation, third.IsActive, third.Addresses,
            third.DiscountRate, third.PaymentTermId);
}
