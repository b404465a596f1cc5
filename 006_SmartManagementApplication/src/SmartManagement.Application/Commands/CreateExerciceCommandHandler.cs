/*
 * Opens a new exercice for the current company after checking it against every stored exercice for
 * overlap and against the open one for ordering. An open exercice blocks the command unless
 * CloseCurrent is set, and it must end strictly before the new start. It is then closed and saved
 * before the new exercice is saved. Pending documents are carried over from the open exercice or,
 * failing that, from the latest one ending before the new start. The DTO reports both exercices
 * and the carried count.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed class CreateExerciceCommandHandler : IHandler<CreateExerciceCommand, ExerciceChangeDto>
{
    private readonly IExerciceRepository _exerciceRepository;
    private readonly IDocumentRepository _documents;
    private readonly ICompanyScopeProvider _companyScope;

    public CreateExerciceCommandHandler(IExerciceRepository repository, IDocumentRepository documents, ICompanyScopeProvider companyScope)
    {
        _exerciceRepository = repository;
        _documents = documents;
        _companyScope = companyScope;
    }

    public async Task<ExerciceChangeDto> HandleAsync(CreateExerciceCommand command, CancellationToken cancellationToken = default)
    {
        var exercice = new Exercice(_companyScope.CurrentCompanyId, command.Label, command.StartDate, command.EndDate);
        var existing = await _exerciceRepository.ListAsync(cancellationToken);
        ExerciceSupport.EnsureNoOverlap(existing, exercice);

        var current = existing.FirstOrDefault(e => e.IsOpen);
        if (current is not null)
        {
            if (!command.CloseCurrent)
                throw new DomainException($"The exercice '{current.Label}' is still open: close it before opening a new one.");
            // The test is >=, so a current exercice that ends on the same day the new one starts
            // is still rejected.
            if (current.EndDate >= exercice.StartDate)
                throw new DomainException($"The new exercice must start after the end of '{current.Label}'.");
        }

        var source = current
            ?? existing.Where(e => e.EndDate < exercice.StartDate).MaxBy(e => e.EndDate);

        if (current is not null)
        {
            current.Close();
            await _exerciceRepository.SaveAsync(current, cancellationToken);
        }
        await _exerciceRepository.SaveAsync(exercice, cancellationToken);

        // The count is 0 when carry-over was not requested or no earlier exercice exists, so
        // callers always get a number.
        var carried = command.CarryOverPending && source is not null
            ? await ExerciceSupport.CarryOverAsync(_documents, source, exercice, _companyScope.CurrentUserId, cancellationToken)
            : 0;

        return new ExerciceChangeDto(
            ExerciceDto.FromEntity(exercice),
            current is null ? null : ExerciceDto.FromEntity(current),
            carried);
    }
}
