using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;

namespace SmartManagement.Application.Queries;

/// <summary>Loads one commercial document with its lines and payments.</summary>
public sealed record GetCommercialDocumentQuery(Guid Id);

/// <summary>Handler for <see cref="GetCommercialDocumentQuery" />.</summary>
/// <remarks>Resolves the free texts (third, designations) so every view shows them without re-reading the support registers.</remarks>
public sealed class GetCommercialDocumentQueryHandler(IDocumentRepository repository, ICompanyScopeProvider companyScope)
    : IHandler<GetCommercialDocumentQuery, CommercialDocumentDto?>
{
    public async Task<CommercialDocumentDto?> HandleAsync(GetCommercialDocumentQuery query, CancellationToken cancellationToken = default)
    {
        var document = await repository.GetByIdAsync(query.Id, cancellationToken);
        return document is null || document.CompanyId != companyScope.CurrentCompanyId
            ? null
            : await CommercialDocumentMapping.ToDtoAsync(repository, document, cancellationToken);
    }
}
