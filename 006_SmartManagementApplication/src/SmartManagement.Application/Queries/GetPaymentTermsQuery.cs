using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Liste les conditions de reglement de la societe.
/// </summary>
public sealed record GetPaymentTermsQuery;

/// <summary>
/// Handler de la requete des conditions de reglement.
/// </summary>
public sealed class GetPaymentTermsQueryHandler : IHandler<GetPaymentTermsQuery, IReadOnlyList<PaymentTermDto>>
{
    private readonly IPaymentTermRepository _repository;

    public GetPaymentTermsQueryHandler(IPaymentTermRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<PaymentTermDto>> HandleAsync(GetPaymentTermsQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<Domain.Entities.PaymentTerm> terms = await _repository.ListAsync(cancellationToken);
        return terms.Select(PaymentTermDto.FromEntity).ToList();
    }
}
