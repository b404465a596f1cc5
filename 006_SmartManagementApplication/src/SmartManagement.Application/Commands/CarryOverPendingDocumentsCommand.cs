/*
 * Carries the pending documents of one exercice into another for the company in scope. The handler
 * loads both exercices and checks that each exists and belongs to the current company. It then
 * passes both, along with the current user id, to ExerciceSupport.CarryOverAsync and returns that
 * method's integer unchanged.
 */
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Brings the open pieces of one exercice into the exercice it rolls into.
/// </summary>
public sealed record CarryOverPendingDocumentsCommand(Guid SourceId, Guid TargetId);

public sealed class CarryOverPendingDocumentsCommandHandler
    : IHandler<CarryOverPendingDocumentsCommand, int>
{
    private readonly IExerciceRepository _exercices;
    private readonly IDocumentRepository _documents;
    private readonly ICompanyScopeProvider _companyScope;

    public CarryOverPendingDocumentsCommandHandler(
        IExerciceRepository exercices, IDocumentRepository documents,
        ICompanyScopeProvider companyScope)
    {
        _exercices = exercices;
        _documents = documents;
        _companyScope = companyScope;
    }

    public async Task<int> HandleAsync(CarryOverPendingDocumentsCommand command, CancellationToken cancellationToken = default)
    {
        // The scope's company id is read once and compared against both exercices.
        var company = _companyScope.CurrentCompanyId;
        var source = await _exercices.GetByIdAsync(command.SourceId, cancellationToken);
        var target = await _exercices.GetByIdAsync(command.TargetId, cancellationToken);
        // A missing exercice and one owned by another company raise the same "does not exist"
        // message, so a foreign id looks like an unknown one.
        if (source is null || target is null
            || source.CompanyId != company || target.CompanyId != company)
        {
            throw new DomainException("The exercice does not exist.");
        }

        return await ExerciceSupport.CarryOverAsync(
            _documents, source, target, _companyScope.CurrentUserId, cancellationToken);
    }
}
