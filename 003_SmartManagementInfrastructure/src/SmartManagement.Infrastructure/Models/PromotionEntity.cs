/*
 * Row for a dated discount of one company, with optional product, product family and customer
 * family ids and a DiscountRate.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PromotionEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? ProductFamilyId { get; set; }
    public Guid? CustomerFamilyId { get; set; }
    public decimal DiscountRate { get; set; }
}
