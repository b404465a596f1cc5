using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.ViewModels.Reports;

/// <summary>
/// One financial statement. Statements differ in data (service method),
/// columns, an optional breakdown dimension and date-range semantics.
/// </summary>
public sealed class ReportDefinition
{
    /// <summary>
    /// One of the ReportDefinitions key constants.
    /// </summary>
    public required string Key { get; init; }
    public required string Title { get; init; }
    public required string TemplateName { get; init; }
    /// <summary>true = as-of date (balance sheet); false = date range.</summary>
    public bool IsAsOfDate { get; init; }
    /// <summary>Whether the side filter applies.</summary>
    public bool AllowsSideChoice { get; init; } = true;
    /// <summary>Whether a product can be chosen as a filter.</summary>
    public bool AllowsProductFilter { get; init; } = true;
    /// <summary>Whether the period runs from the start of the year.</summary>
    public bool StartsAtYearStart { get; init; } = true;
    public required IReadOnlyList<ReportColumn> Columns { get; init; }
    public required IReadOnlyList<ReportDimension> Dimensions { get; init; }
    /// <summary>
    /// A dimension key such as "Third" or "Product", taken from Dimensions.
    /// </summary>
    public string? DefaultDimension { get; init; }
    /// <summary>
    /// Each returned row must hold values under the keys of Columns and under the underscore keys
    /// read by Dimensions; the Age and Month dimensions cast values and throw when their key is
    /// missing.
    /// </summary>
    public required Func<IReportService, ReportFilter,
        CancellationToken, Task<IReadOnlyList<ReportRow>>> LoadAsync { get; init; }
    public string? Note { get; init; }
    /// <summary>Ratios derived from the loaded rows.</summary>
    public IReadOnlyList<ReportRatio> Ratios { get; init; } = Array.Empty<ReportRatio>();
}
