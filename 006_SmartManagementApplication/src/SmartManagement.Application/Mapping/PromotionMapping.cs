/*
 * Converts promotions both ways between the Promotion entity and PromotionDto.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Mapping;

public static class PromotionMapping
{
    /// <summary>
    /// The DTO leaves out the company id.
    /// </summary>
    public static PromotionDto ToDto(Promotion p)
        => new(p.Id, p.Name, p.StartDate, p.EndDate, p.ProductId, p.ProductFamilyId, p.CustomerFamilyId, p.DiscountRate);

    /// <summary>
    /// The caller supplies companyId, and the DTO's Id is passed as the last argument.
    /// </summary>
    public static Promotion ToDomain(PromotionDto p, Guid companyId)
        => new(companyId, p.Name, p.StartDate, p.EndDate, p.ProductId, p.ProductFamilyId, p.CustomerFamilyId, p.DiscountRate, p.Id);
}
