using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Batch of third import results.
/// </summary>
public sealed record ThirdImportBatch(
    IReadOnlyList<Third> Thirds,
    IReadOnlySet<Guid> CreatedIds);
