/*
 * Assigns part of one payment to one document, with the amount and when it was allocated.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PaymentAllocationEntity
{
    public Guid Id { get; set; }
    public Guid PaymentId { get; set; }
    public Guid DocumentId { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset AllocatedAtUtc { get; set; }
}
