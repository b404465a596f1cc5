namespace SmartManagement.Application.Dto;

/// <summary>
/// Catálogos auxiliares de la ficha de artículo: familias, tipos de IVA, unidades,
/// envases, clientes y familias de cliente. Los tipos de IVA viajan completos;
/// el resto de catálogos viaja como elementos de búsqueda.
/// </summary>
public sealed record ProductCardLookupsDto(
    IReadOnlyList<LookupItemDto> Families,
    IReadOnlyList<VatRateDto> VatRates,
    IReadOnlyList<LookupItemDto> Units,
    IReadOnlyList<LookupItemDto> Packagings,
    IReadOnlyList<LookupItemDto> Customers,
    IReadOnlyList<LookupItemDto> CustomerFamilies);
