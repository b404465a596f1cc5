using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>Ligne d'un document commercial saisi (article courant ou simple désignation).</summary>
/// <param name="Id">Renseigné seulement si la ligne existe déjà (document ouvert).</param>
public sealed record SaveCommercialDocumentLine(
    Guid? Id,
    Guid ProductId,
    decimal Quantity,
    decimal? UnitPrice = null,
    decimal DiscountRate = 0m,
    Guid? VatId = null,
    string? Designation = null,
    string? Reference = null);

/// <summary>Taxe d'une ligne de document (ex. eco-contribution par article).</summary>
public sealed record SaveDocumentTaxLine(Guid? Id, Guid TaxTypeId, Guid? ProductId = null, decimal? Rate = null);

/// <summary>Frais accessoire d'un document.</summary>
public sealed record SaveDocumentChargeLine(Guid? Id, Guid ChargeTypeId, decimal? Rate, decimal Amount, Guid? VatId);

/// <summary>Taux de commission d'un commercial (par famille ou global).</summary>
/// <param name="Id">Renseigné pour la modification ; <c>null</c> = création.</param>
public sealed record SaveCommissionRateCommand(Guid? Id, Guid? CommercialId, Guid? FamilyId, decimal Rate);

public sealed class SaveCommissionRateCommandHandler : IHandler<SaveCommissionRateCommand, CommissionRateDto>
{
    private readonly Ports.ICommissionRateRepository _rates;
    private readonly Ports.ICompanyScopeProvider _companyScope;

    /// <summary>Crée le gestionnaire.</summary>
    public SaveCommissionRateCommandHandler(Ports.ICommissionRateRepository rates, Ports.ICompanyScopeProvider companyScope)
    {
        _rates = rates;
        _companyScope = companyScope;
    }

    /// <inheritdoc />
    public async Task<CommissionRateDto> HandleAsync(SaveCommissionRateCommand command, CancellationToken cancellationToken = default)
    {
        var commercialId = command.CommercialId is { } commercial && commercial != Guid.Empty ? commercial : (Guid?)null;
        var familyId = command.FamilyId is { } family && family != Guid.Empty ? family : (Guid?)null;

        // Un même ciblage : une seule ligne.
        var existing = await _rates.ListAsync(cancellationToken);
        var clashing = existing.Any(r =>
            r.Id != command.Id &&
            r.CommercialId == commercialId &&
            r.FamilyId == familyId);
        if (clashing)
            throw new DomainException("Un taux existe déjà pour ce commercial et cette famille : modifiez-le plutôt.");

        CommissionRate rate;
        if (command.Id is { } existingId)
        {
            rate = await _rates.GetByIdAsync(existingId, cancellationToken)
                   ?? throw new DomainException("Ce taux n'existe plus.");
            rate.Change(commercialId, familyId, command.Rate);
        }
        else
        {
            rate = new CommissionRate(_companyScope.CurrentCompanyId, commercialId, familyId, command.Rate);
        }

        await _rates.SaveAsync(rate, cancellationToken);
        return new CommissionRateDto(rate.Id, rate.CommercialId, rate.FamilyId, rate.Rate);
    }
}

/// <summary>Met à jour le préfixe de numération d'un type de pièce.</summary>
public sealed record SaveNumberingPrefixCommand(NumberingType Type, string Prefix);
