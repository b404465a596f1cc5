/*
 * Generic lookup row identified by Type and Code, with an optional description and rate;
 * CompanyEntity.LegalStatus points to such a row.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class ReferenceDataEntity
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public decimal? Rate { get; set; }
}
