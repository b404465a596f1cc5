using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

/// <summary>Defines the numbering policy for a document type (request / order / delivery).</summary>
public sealed record CreateNumberingPolicyCommand(
    NumberingType DocumentType,
    string Prefix,
    int InitialSequence);
