/*
 * Creates a payment method for the company in the current scope, saves it and returns it as a DTO.
 * HandleAsync builds the entity, awaits the repository save, then maps that same instance.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

public sealed record CreatePaymentMethodCommand(string Name);

public sealed class CreatePaymentMethodCommandHandler : IHandler<CreatePaymentMethodCommand, Dto.PaymentMethodDto>
{
    private readonly IPaymentMethodRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public CreatePaymentMethodCommandHandler(
        IPaymentMethodRepository repository,
        ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<Dto.PaymentMethodDto> HandleAsync(
        CreatePaymentMethodCommand command,
        CancellationToken cancellationToken = default)
    {
        // The command carries only a name, so the company id always comes from the scope provider.
        var method = new PaymentMethod(_companyScope.CurrentCompanyId, command.Name);
        await _repository.SaveAsync(method, cancellationToken);

        // The DTO is mapped only after SaveAsync completes, from the instance that was passed to
        // it.
        return Dto.PaymentMethodDto.FromEntity(method);
    }
}
