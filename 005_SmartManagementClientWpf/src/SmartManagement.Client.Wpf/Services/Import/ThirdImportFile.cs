/*
 * Carries the list of parsed lines, each paired with its error messages.
 */
using SmartManagement.Application.Commands;

namespace SmartManagement.Client.Wpf.Services.Import;

public sealed record ThirdImportFile(IReadOnlyList<ThirdImportFileLine> Lines);
