using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>Import de clients ou de fournisseurs depuis le gabarit : simulation (<paramref name="DryRun"/>) ou application.</summary>
public sealed record ImportThirdsCommand(ThirdType Type, IReadOnlyList<ThirdImportLine> Lines, bool DryRun = false);
