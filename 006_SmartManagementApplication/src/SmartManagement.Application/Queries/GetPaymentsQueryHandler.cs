/*
 * Returns the payments as DTOs. When the query carries a ThirdId, only that third's payments are
 * read; otherwise the whole company's payments are read. Either way, each entity is then mapped to
 * a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Lit les reglements par client ou fournisseur.
/// </summary>
public sealed class GetPaymentsQueryHandler : IHandler<GetPaymentsQuery, IReadOnlyList<PaymentDto>>
{
    private readonly IPaymentRepository _repository;

    public GetPaymentsQueryHandler(IPaymentRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<PaymentDto>> HandleAsync(GetPaymentsQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Domain.Entities.Payment> payments = query.ThirdId.HasValue
            ? await _repository.ListByThirdAsync(query.ThirdId.Value, cancellationToken)
            : await _repository.ListByCompanyAsync(cancellationToken);

        // AsReadOnly wraps the new list, so callers cannot add to it through the returned
        // interface.
        return payments.Select(PaymentDto.FromEntity).ToList().AsReadOnly();
    }
}
