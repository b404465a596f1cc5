using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the fiscal-year use cases.</summary>
public interface IExerciceService
{
    Task<IReadOnlyList<ExerciceDto>> GetExercicesAsync(CancellationToken cancellationToken = default);

    /// <summary>Number of pending items attached to the exercise.</summary>
    Task<int> GetPendingCountAsync(Guid exerciceId, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="CreateExerciceCommand"/>
    Task<ExerciceChangeDto> CreateAsync(CreateExerciceCommand command, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="CloseExerciceCommand"/>
    Task<ExerciceChangeDto> CloseAsync(CloseExerciceCommand command, CancellationToken cancellationToken = default);

    Task<int> CarryOverAsync(Guid sourceId, Guid targetId, CancellationToken cancellationToken = default);
}
