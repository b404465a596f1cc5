/*
 * Creates a payment term for the company in the current scope, saves it and returns it as a DTO.
 * The order matches the payment method handler: build the entity, await the save, map.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

public sealed record CreatePaymentTermCommand(string Name, int Days);

public sealed class CreatePaymentTermCommandHandler : IHandler<CreatePaymentTermCommand, Dto.PaymentTermDto>
{
    private readonly IPaymentTermRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public CreatePaymentTermCommandHandler(
        IPaymentTermRepository repository,
        ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<Dto.PaymentTermDto> HandleAsync(
        CreatePaymentTermCommand command,
        CancellationToken cancellationToken = default)
    {
        // The company id comes from the scope provider. Days is passed to the entity as given,
        // with no range check in this handler.
        var term = new PaymentTerm(_companyScope.CurrentCompanyId, command.Name, command.Days);
        await _repository.SaveAsync(term, cancellationToken);

        // Mapping runs after the awaited save, so a failing save throws before any DTO is
        // returned.
        return Dto.PaymentTermDto.FromEntity(term);
    }
}
