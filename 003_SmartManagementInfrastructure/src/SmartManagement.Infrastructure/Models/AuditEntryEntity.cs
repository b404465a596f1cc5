/*
 * Records one audited action per row: company, time, user, operation and action, plus an optional
 * affected entity and reference.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class AuditEntryEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime OccurredAt { get; set; }
    public string UserName { get; set; }
    public string Operation { get; set; }
    public string Action { get; set; }
    public Guid? EntityId { get; set; }
    public string? Reference { get; set; }
}
