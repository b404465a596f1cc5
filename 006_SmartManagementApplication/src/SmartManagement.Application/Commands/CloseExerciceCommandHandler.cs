/*
 * Closes one exercice of the current company and, when CarryOverPending is set, opens the next one
 * starting the day after it ends. Its pending documents are then passed to
 * ExerciceSupport.CarryOverAsync, and the count that call returns is sent back. The next exercice
 * is built and checked for overlap before anything is saved, so a conflict throws while the
 * current exercice is still open. The result holds both exercices, with the next one null when
 * none was opened.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Clôture l'exercice courant et, sur demande, ouvre l'exercice suivant en y
/// reportant les documents en attente.
/// </summary>
public sealed class CloseExerciceCommandHandler
    : IHandler<CloseExerciceCommand, ExerciceChangeDto>
{
    private readonly IExerciceRepository _repository;
    private readonly IDocumentRepository _documents;
    private readonly ICompanyScopeProvider _companyScope;

    public CloseExerciceCommandHandler(
        IExerciceRepository repository,
        IDocumentRepository documents,
        ICompanyScopeProvider companyScope
    )
    {
        _repository = repository;
        _documents = documents;
        _companyScope = companyScope;
    }

    public async Task<ExerciceChangeDto> HandleAsync(
        CloseExerciceCommand command,
        CancellationToken cancellationToken = default
    )
    {
        var companyId = _companyScope.CurrentCompanyId;
        var exercice = await _repository.GetByIdAsync(command.Id, cancellationToken);
        // An exercice that belongs to another company is reported exactly like a missing one, so
        // this command never touches data outside the current company scope.
        if (exercice is null || exercice.CompanyId != companyId)
            throw new DomainException("The exercice does not exist.");
        if (!exercice.IsOpen)
            throw new DomainException($"The exercice '{exercice.Label}' is already closed.");

        Exercice? next = null;
        if (command.CarryOverPending)
        {
            // By default the next exercice ends one year after its start, less a day, so a
            // calendar-year exercice is followed by another full calendar year.
            var nextEnd = command.NextEndDate ?? exercice.EndDate.AddDays(1).AddYears(1).AddDays(-1);
            next = new Exercice(companyId, command.NextLabel, exercice.EndDate.AddDays(1), nextEnd);
            ExerciceSupport.EnsureNoOverlap(await _repository.ListAsync(cancellationToken), next);
        }

        // Closing happens only after the overlap check has passed. The next exercice is saved
        // before the carry-over runs.
        exercice.Close();
        await _repository.SaveAsync(exercice, cancellationToken);
        var carried = 0;
        if (next is not null)
        {
            await _repository.SaveAsync(next, cancellationToken);
            carried = await ExerciceSupport.CarryOverAsync(
                _documents,
                exercice,
                next,
                _companyScope.CurrentUserId,
                cancellationToken
            );
        }

        return new ExerciceChangeDto(
            next is null ? null : ExerciceDto.FromEntity(next),
            ExerciceDto.FromEntity(exercice),
            carried
        );
    }
}
