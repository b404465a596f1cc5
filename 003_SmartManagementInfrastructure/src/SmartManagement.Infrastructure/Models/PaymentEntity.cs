/*
 * A payment: integer type and status codes, number, date, third party, exercise, method and
 * amount, with optional reference, notes, bank details and due date.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PaymentEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public int Type { get; set; }
    public int Status { get; set; }
    public string Number { get; set; }
    public DateTime Date { get; set; }
    public Guid ThirdId { get; set; }
    public Guid ExerciceId { get; set; }
    public Guid PaymentMethodId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// AllocatedAmount is a stored field beside Allocations; this class does not keep the two in
    /// step.
    /// </summary>
    public decimal AllocatedAmount { get; set; }
    public bool IsAdvance { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string? BankName { get; set; }
    public string? AccountHolder { get; set; }
    public DateTime? DueDate { get; set; }
    /// <summary>
    /// Allocations starts as an empty list, never null on a new instance.
    /// </summary>
    public List<PaymentAllocationEntity> Allocations { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
