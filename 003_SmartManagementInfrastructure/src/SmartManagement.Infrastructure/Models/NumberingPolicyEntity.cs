/*
 * For a company and document type, holds an optional prefix and the next sequence number.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class NumberingPolicyEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public int DocumentType { get; set; }
    public string? Prefix { get; set; }
    public int NextSequence { get; set; }
}
