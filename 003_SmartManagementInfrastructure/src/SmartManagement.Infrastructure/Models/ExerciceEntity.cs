/*
 * Row for a labelled period of one company, with start and end dates and an integer status code.
 */
namespace SmartManagement.Infrastructure.Models;

public sealed class ExerciceEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string Label { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int Status { get; set; }
}
