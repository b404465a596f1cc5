namespace SmartManagement.Domain.ValueObjects;

/// <summary>
/// A single picklist option for one of the application's reference tables.
/// </summary>
public record ReferenceData(Guid Id, string Type, string Code, string? Description = null);
