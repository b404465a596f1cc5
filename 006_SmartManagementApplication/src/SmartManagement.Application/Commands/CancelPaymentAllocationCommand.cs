using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Cancels one allocation of a payment. The payment itself stays.
/// </summary>
public sealed record CancelPaymentAllocationCommand(Guid PaymentId, Guid AllocationId);

public sealed class CancelPaymentAllocationCommandHandler
    : IHandler<CancelPaymentAllocationCommand, PaymentDto>
{
    private readonly IPaymentRepository _repository;
    private readonly IDocumentRepository _documents;

    public CancelPaymentAllocationCommandHandler(IPaymentRepository repository, IDocumentRepository documents)
    {
        _repository = repository;
        _documents = documents;
    }

    public async Task<PaymentDto> HandleAsync(CancelPaymentAllocationCommand command, CancellationToken cancellationToken = default)
    {
        var payment = await _repository.GetByIdAsync(command.PaymentId, cancellationToken)
            ?? throw new DomainException("The payment does not exist.");

        var documentId = payment.Allocations.FirstOrDefault(a => a.Id == command.AllocationId)?.DocumentId;
        payment.CancelAllocation(command.AllocationId);
        await _repository.SaveAsync(payment, cancellationToken);

        // The document it paid back is partly paid again, or not at all. Mark
        // that, or the paid only goes forward.
        if (documentId is { } id)
        {
            await DocumentPaymentStatus.RefreshAsync(_documents, _repository, [id], cancellationToken);
        }

        return PaymentDto.FromEntity(payment);
    }
}
