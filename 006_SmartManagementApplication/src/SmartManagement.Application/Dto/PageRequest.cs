namespace SmartManagement.Application.Dto;

/// <summary>
/// Canonical pagination envelope for list endpoints. Provides one-based page number/size inputs,
/// a maximum page size of 100 items, and a free-text search string with trimming, plus an optional
/// sort key (<see cref="SortBy"/>) and ordering direction (<see cref="Descending"/>).
/// </summary>
/// <param name="PageNumber">One-based page index; clamped into [1..(Int32.MaxValue/Size)] at runtime.</param>
/// <param name="PageSize">Items per page; clamped to [1..100] to protect downstream queries from unbounded result sets.</param>
/// <param name="Search">Optional free-text filter; trimmed on access, null renders as empty text.</param>
/// <param name="SortBy">Optional sort key.</param>
/// <param name="Descending">True to apply descending order; defaults to ascending.</param>
public sealed record PageRequest(int PageNumber = 1, int PageSize = 50, string? Search = null, string? SortBy = null, bool Descending = false)
{
    /// <summary>Clamped runtime value of <see cref="PageSize"/> between 1 and 100.</summary>
    public int Size => Math.Clamp(PageSize, 1, 100);
    /// <summary>Clamped runtime value of <see cref="PageNumber"/> between 1 and Int32.MaxValue / Size.</summary>
    public int Number => Math.Clamp(PageNumber, 1, int.MaxValue / Size);
    /// <summary>Zero-based offset for database <c>LIMIT</c>/<c>OFFSET</c> queries.</summary>
    public int Offset => (Number - 1) * Size;
    /// <summary>Trimmed search string, or empty when <see cref="Search"/> is null.</summary>
    public string Text => Search?.Trim() ?? string.Empty;
}
