/*
 * Fetches one payment by id and converts it to a DTO, or returns null when the repository finds no
 * payment.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Obtiene un cobro puntual por su id.</summary>
public sealed record GetPaymentByIdQuery(Guid PaymentId);

public sealed class GetPaymentByIdQueryHandler : IHandler<GetPaymentByIdQuery, PaymentDto?>
{
    private readonly IPaymentRepository _repository;
    public GetPaymentByIdQueryHandler(IPaymentRepository repository) => _repository = repository;

    public async Task<PaymentDto?> HandleAsync(GetPaymentByIdQuery query, CancellationToken cancellationToken = default)
    {
        var payment = await _repository.GetByIdAsync(query.PaymentId, cancellationToken);
        // The null check keeps FromEntity from receiving a missing payment, so callers must treat
        // a null result as "no such payment".
        return payment is null ? null : PaymentDto.FromEntity(payment);
    }
}
