/*
 * Lists the payment methods the repository returns and maps each one to a DTO, one per entity and
 * in the same order.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Lista los medios de cobro (efectivo, transferencia,…) visibles por la empresa.</summary>
public sealed record GetPaymentMethodsQuery;

public sealed class GetPaymentMethodsQueryHandler : IHandler<GetPaymentMethodsQuery, IReadOnlyList<PaymentMethodDto>>
{
    private readonly IPaymentMethodRepository _repository;
    public GetPaymentMethodsQueryHandler(IPaymentMethodRepository repository) => _repository = repository;

    public async Task<IReadOnlyList<PaymentMethodDto>> HandleAsync(GetPaymentMethodsQuery query, CancellationToken cancellationToken = default)
    {
        var methods = await _repository.ListAsync(cancellationToken);
        // ToList builds the result before returning, so an empty repository list yields an empty
        // list and FromEntity runs only once per method.
        return methods.Select(PaymentMethodDto.FromEntity).ToList();
    }
}
