namespace SmartManagement.Application.Dto;

/// <summary>
/// Consolidated lookups bundle pour la carte tiers (parité Junior
/// <c>Frm_ThirdCard_New</c> qui charge ses ComboBox en une seule passe à
/// l'ouverture). Chaque propriété est nommée pour faciliter le databinding
/// XAML côté UI (<c>ComboBox.ItemsSource="{Binding Lookups.Families}"</c>).
/// </summary>
/// <param name="LegalStatuses">Liste des statuts juridiques (TypeList=79), Name = code, Description = libellé.</param>
/// <param name="Families">Familles de tiers (TypeList=66).</param>
/// <param name="Banks">Banques (TypeList=24).</param>
/// <param name="Commercials">Commerciaux internes (TypeList=52).</param>
/// <param name="Parents">Tiers parents éligibles dans le périmètre courant.</param>
/// <param name="PaymentTerms">Modalités de paiement disponibles (termes actifs).</param>
public sealed record ThirdCardLookupsDto(
    IReadOnlyList<LookupItemDto> LegalStatuses,
    IReadOnlyList<LookupItemDto> Families,
    IReadOnlyList<LookupItemDto> Banks,
    IReadOnlyList<LookupItemDto> Commercials,
    IReadOnlyList<LookupItemDto> Parents,
    IReadOnlyList<LookupItemDto>? PaymentTerms = null);
