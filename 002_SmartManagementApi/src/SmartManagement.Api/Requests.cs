using SmartManagement.Application.Commands;
using SmartManagement.Domain.Enums;

// Corps des requêtes de Program.cs. Ces records se trouvaient au bas de Program.3.cs et de Program.4.cs,
// copies de Program tenues hors de la construction ; TransferDocumentRequest est le corps qu'envoie le client.

public sealed record CompanyArchiveContentRequest(byte[] Content);
internal sealed record AddAttachmentRequest(
    string FileName,
    string ContentType,
    byte[] Content);

internal sealed record AllocatePaymentRequest(
    Guid DocumentId,
    decimal Amount);

internal sealed record CarryOverRequest(Guid TargetId);
internal sealed record CreateRoleRequest(string Name, IReadOnlyCollection<string>? Permissions);
internal sealed record ChangeDocumentStatusRequest(DocumentAction Action);
internal sealed record CreateStockMovementRequest(
    DateTime Date,
    StockMovementType Type,
    Guid ProductId,
    Guid WarehouseId,
    decimal Quantity,
    decimal UnitCost,
    Guid? SourceDocumentId,
    string Reason,
    Guid? CounterpartyWarehouseId,
    string? Reference = null);
internal sealed record CreateNumberingPolicyRequest(NumberingType DocumentType, string Prefix, int InitialSequence);
internal sealed record CreateUserRequest(string UserName, string Password, Guid RoleId);
internal sealed record CloseExerciceRequest(bool CarryOverPending, string? NextLabel, DateTime? NextEndDate);
internal sealed record TransferDocumentRequest(DocumentType Target, DateOnly? Date = null);
