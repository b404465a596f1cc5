using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Une ligne de l'etat Commissions, rassemble les colonnes issues des
/// trois sources distinctes : le document, la ligne de document concernee
/// et la fiche produit.
/// </summary>
public sealed record CommissionReportRowDto(
    Guid DocumentId,
    DocumentType DocumentType,
    string Number,
    DateOnly Date,
    string ThirdName,
    Guid CommercialId,
    string CommercialName,
    string ProductCode,
    string Designation,
    string FamilyName,
    decimal BaseAmount,
    decimal Rate,
    decimal Commission,
    decimal PaidRatio,
    decimal CollectedCommission);
