using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Compte les documents a saisir pour l'exercice.
/// </summary>
/// <param name="ExerciceId">Exercice ouvert courant.</param>
public sealed record GetPendingDocumentCountQuery(Guid ExerciceId);

/// <summary>
/// Handler de la requete des documents a saisir.
/// </summary>
public sealed class GetPendingDocumentCountQueryHandler : IHandler<GetPendingDocumentCountQuery, int>
{
    private readonly IDocumentRepository _documents;

    /// <summary>
    /// Initialise une nouvelle instance de <see cref="GetPendingDocumentCountQueryHandler"/>.
    /// </summary>
    public GetPendingDocumentCountQueryHandler(IDocumentRepository documents)
    {
        _documents = documents;
    }

    /// <summary>
    /// Retourne le nombre de documents a saisir sur l'exercice.
    /// </summary>
    public Task<int> HandleAsync(GetPendingDocumentCountQuery query, CancellationToken cancellationToken = default) =>
        _documents.CountPendingAsync(query.ExerciceId, cancellationToken);
}
