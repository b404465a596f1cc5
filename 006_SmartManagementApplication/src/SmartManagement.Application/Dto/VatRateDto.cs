namespace SmartManagement.Application.Dto;

/// <summary>Un taux de TVA proposé sur les lignes : son libellé et son taux en pourcentage.</summary>
public sealed record VatRateDto(Guid Id, string Label, decimal Rate);
