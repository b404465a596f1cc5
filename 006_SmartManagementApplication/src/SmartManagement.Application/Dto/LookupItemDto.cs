namespace SmartManagement.Application.Dto;

/// <summary>A lightweight dictionary/lookup item for a given entity.</summary>
public sealed record LookupItemDto(Guid Id, string Label);
