/*
 * Checks a stock-movement listing request before handing it to the stock-posting repository, which
 * does the filtering. Only the order of the two dates is checked here. The optional movement-type
 * filter passes through unchanged.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

public sealed record GetStockMovementsQuery(DateTime? From = null, DateTime? To = null, StockMovementType? Type = null);

public sealed class GetStockMovementsQueryHandler : IHandler<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>>
{
    private readonly IStockPostingRepository _repository;

    public GetStockMovementsQueryHandler(IStockPostingRepository repository) => _repository = repository;

    public Task<IReadOnlyList<StockMovementListItemDto>> HandleAsync(GetStockMovementsQuery query, CancellationToken cancellationToken = default)
    {
        // Dates are cut to midnight only for this comparison. For example, 10 March 18:00 to 10
        // March 09:00 passes, because both become 10 March.
        DateTime? normalizedFrom = query.From?.Date;
        DateTime? normalizedTo = query.To?.Date;
        if (normalizedFrom.HasValue && normalizedTo.HasValue && normalizedFrom > normalizedTo)
            throw new DomainException("La date de début doit précéder la date de fin.");
        // The query goes to the repository as received, not with the cut-down dates. A range with
        // either bound null skips the order check.
        return _repository.ListAsync(query, cancellationToken);
    }
}
