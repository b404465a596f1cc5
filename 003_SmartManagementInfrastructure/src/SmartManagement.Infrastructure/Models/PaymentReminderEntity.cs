/*
 * A reminder to a third party at a given level and channel for an amount; covered documents are
 * kept as JSON text.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class PaymentReminderEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid ThirdId { get; set; }
    public int Level { get; set; }
    public DateTime Date { get; set; }
    public int Channel { get; set; }
    public decimal Amount { get; set; }
    public string? Recipient { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// Defaults to an empty JSON array, so a new reminder holds valid JSON listing no documents.
    /// </summary>
    public string DocumentIdsJson { get; set; } = "[]";
}
