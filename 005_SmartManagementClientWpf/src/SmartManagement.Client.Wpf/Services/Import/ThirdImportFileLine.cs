/*
 * Pairs one parsed ThirdImportLine with its error messages; an empty list means the line is valid.
 */
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.Services.Import;

public sealed record ThirdImportFileLine(ThirdImportLine Line, IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}
