namespace SmartManagement.Application.Commands;

/// <summary>Creates a warehouse (when <paramref name="Id"/> is null) or updates one.</summary>
/// <param name="Code">Unique per company.</param>
/// <param name="Name">Display name.</param>
/// <param name="Location">Optional free-text location hint.</param>
public sealed record SaveWarehouseCommand(Guid? Id, string Code, string Name, string? Location);
