/*
 * A commission rate for a company, optionally narrowed to one commercial and one family.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class CommissionRateEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid? CommercialId { get; set; }
    public Guid? FamilyId { get; set; }
    public decimal Rate { get; set; }
}
