using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Query to retrieve all exercices (fiscal years).
/// </summary>
public sealed record GetExercicesQuery;

/// <summary>
/// Handles <see cref="GetExercicesQuery"/>.
/// </summary>
public sealed class GetExercicesQueryHandler : IHandler<GetExercicesQuery, IReadOnlyList<ExerciceDto>>
{
    private readonly IExerciceRepository _repository;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetExercicesQueryHandler"/> class.
    /// </summary>
    /// <param name="repository">Repository used to access exercice data.</param>
    public GetExercicesQueryHandler(IExerciceRepository repository)
    {
        _repository = repository;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<ExerciceDto>> HandleAsync(GetExercicesQuery query, CancellationToken cancellationToken = default)
    {
        var exercices = await _repository.ListAsync(cancellationToken);
        // The results are copied into a list so that callers get a finished collection rather than
        // a lazy projection. An empty repository yields an empty list.
        return exercices.Select(ExerciceDto.FromEntity).ToList();
    }
}
