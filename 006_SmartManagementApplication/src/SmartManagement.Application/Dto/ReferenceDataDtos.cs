using System.Collections.Generic;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Supporting reference data shown alongside the promotion list — the raw material for form pickers
/// (product / product-family pickers) and for clear "all products" / "every customer family" labels.
/// </summary>
public sealed record PromotionsDto(
  IReadOnlyList<PromotionDto> Promotions,
  IReadOnlyList<LookupItemDto> Products,
  IReadOnlyList<LookupItemDto> ProductFamilies,
  IReadOnlyList<LookupItemDto> CustomerFamilies);

/// <summary>A picker-ready catalogue entry (catalog article / lines screen): the id, a merged label, and the rate (when applicable).</summary>
public sealed record RatedLookupItemDto(System.Guid Id, string Label, decimal? Rate);

/// <summary>A generic picker-ready catalogue entry: the id, its TYPE + CODE (kept so the view can pick just the type or just the code), a merged label, and the rate (when applicable).</summary>
public sealed record ReferenceDataItemDto(System.Guid Id, string Type, string Code, string Label, decimal? Rate);
