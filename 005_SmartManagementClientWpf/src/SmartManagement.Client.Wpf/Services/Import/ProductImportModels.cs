/*
 * Pairs each product import line with its validation error messages and groups those pairs into
 * one import file.
 */
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.Services.Import;

public sealed record ProductImportFile(IReadOnlyList<ProductImportFileLine> Lines);

public sealed record ProductImportFileLine(
    ProductImportLine Line,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A line is valid only when its error list is empty.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
