/*
 * Cancels a whole payment. The handler loads the payment, cancels it through the entity and saves
 * it. It then recomputes the paid status of every document its allocations pointed at, and returns
 * the payment as a Dto. An unknown id raises a domain exception.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record CancelPaymentCommand(Guid PaymentId);

public sealed class CancelPaymentCommandHandler : IHandler<CancelPaymentCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;
    private readonly IDocumentRepository _documents;

    public CancelPaymentCommandHandler(IPaymentRepository repository, IDocumentRepository documents)
    {
        _repository = repository;
        _documents = documents;
    }

    public async Task<PaymentDto> HandleAsync(CancelPaymentCommand command, CancellationToken cancellationToken = default)
    {
        var payment = await _repository.GetByIdAsync(command.PaymentId, cancellationToken)
            ?? throw new DomainException("The payment does not exist.");

        // The save comes before the status refresh, and the refresh is handed this same payment
        // repository.
        payment.Cancel();
        await _repository.SaveAsync(payment, cancellationToken);

        // Its documents are no longer paid by it.
        await DocumentPaymentStatus.RefreshAsync(
            _documents, _repository, payment.Allocations.Select(a => a.DocumentId), cancellationToken);

        return PaymentDto.FromEntity(payment);
    }
}
