using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Creates a new <see cref="Promotion"/> for the active company, or updates an existing one
/// when an id is supplied — its whole editable surface moves with it (name, period, scope,
/// discount). The domain rules are enforced by the entity.
/// </summary>
public sealed class SavePromotionCommandHandler : IHandler<SavePromotionCommand, PromotionDto>
{
    private readonly IPromotionRepository _promotions;
    private readonly ICompanyScopeProvider _companyScope;

    public SavePromotionCommandHandler(IPromotionRepository promotions, ICompanyScopeProvider companyScope)
    {
        _promotions = promotions;
        _companyScope = companyScope;
    }

    public async Task<PromotionDto> HandleAsync(SavePromotionCommand command, CancellationToken cancellationToken = default)
    {
        Promotion promotion;
        if (command.Id is { } id)
        {
            promotion = await _promotions.GetByIdAsync(id, cancellationToken)
                ?? throw new DomainException("Cette promotion n'existe plus.");
            if (promotion.CompanyId != _companyScope.CurrentCompanyId)
                throw new DomainException("Cette promotion n'existe plus.");
            promotion.Change(command.Name, command.StartDate, command.EndDate,
                command.ProductId, command.ProductFamilyId, command.CustomerFamilyId, command.DiscountRate);
        }
        else
        {
            promotion = new Promotion(_companyScope.CurrentCompanyId, command.Name, command.StartDate,
                command.EndDate, command.ProductId, command.ProductFamilyId,
                command.CustomerFamilyId, command.DiscountRate);
        }

        await _promotions.SaveAsync(promotion, cancellationToken);
        return PromotionMapping.ToDto(promotion);
    }
}
