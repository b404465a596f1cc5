/*
 * Row for a named payment method of one company, with an active flag.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PaymentMethodEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}
