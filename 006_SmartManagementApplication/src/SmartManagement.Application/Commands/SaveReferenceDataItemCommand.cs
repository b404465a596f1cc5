namespace SmartManagement.Application.Commands;

/// <summary>Creates a reference-data item (when <paramref name="Id"/> is null) or updates one.</summary>
/// <param name="Type">Constant of <see cref="SmartManagement.Domain.ValueObjects.ReferenceDataTypes"/> — must match the stored item on update.</param>
/// <param name="Code">Unique per <paramref name="Type"/>.</param>
/// <param name="Rate">Only for the rate-bearing types; ignored otherwise.</param>
public sealed record SaveReferenceDataItemCommand(Guid? Id, string Type, string Code, string Label, decimal? Rate);
