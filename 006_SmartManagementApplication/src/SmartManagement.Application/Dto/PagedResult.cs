namespace SmartManagement.Application.Dto;

/// <summary>
/// Generic paginated list result. Carries the current page items plus pagination metadata.
/// Optional aggregate (<see cref="TotalAmount"/>) and companion name dictionary
/// (<see cref="RelatedNames"/>) are populated only when the caller supplies them.
/// </summary>
/// <typeparam name="T">Element type of the page items; inferred at call site.</typeparam>
/// <param name="Items">Current page items.</param>
/// <param name="TotalCount">Total number of records matching the query across all pages.</param>
/// <param name="PageNumber">One-based index of this page.</param>
/// <param name="PageSize">Items per page.</param>
/// <param name="TotalAmount">Optional sum of amounts/balances across filtered rows. Defaults to 0 when not supplied.</param>
/// <param name="RelatedNames">Optional name lookup from related entity key to display name.</param>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int TotalCount, int PageNumber, int PageSize, decimal TotalAmount = 0m, IReadOnlyDictionary<Guid, string>? RelatedNames = null);
