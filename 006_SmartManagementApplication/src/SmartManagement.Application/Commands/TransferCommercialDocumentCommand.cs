namespace SmartManagement.Application.Commands;

using SmartManagement.Domain.Enums;

/// <summary>Request to turn a source document into a downstream document of the target type.</summary>
public sealed record TransferCommercialDocumentCommand(Guid SourceId, DocumentType Target, DateOnly? Date = null);
