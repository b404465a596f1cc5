/*
 * Row for a named payment term of one company, expressed in days.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PaymentTermEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Days { get; set; }
}
