/*
 * Base for aggregates that carries an identity plus creation and update times and user ids. A new
 * instance gets a fresh Guid and UTC timestamps, while the full constructor restores stored values
 * unchanged.
 */
namespace SmartManagement.Domain.Entities;

public abstract class AggregateRoot
{
    public Guid Id { get; protected set; }
    public DateTime CreatedAt { get; protected set; }
    public DateTime UpdatedAt { get; protected set; }
    public string? CreatedBy { get; protected set; }
    public string? UpdatedBy { get; protected set; }

    protected AggregateRoot()
    {
        Id = Guid.NewGuid();
        CreatedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    protected AggregateRoot(Guid id, DateTime createdAt, DateTime updatedAt, string? createdBy, string? updatedBy)
    {
        Id = id;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        CreatedBy = createdBy;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Sets both user ids to the same value and leaves the timestamps untouched.
    /// </summary>
    protected void SetAudit(string? userId = null)
    {
        CreatedBy = userId;
        UpdatedBy = userId;
    }

    protected void MarkUpdated(string? userId = null)
    {
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = userId;
    }
}
