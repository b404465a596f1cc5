/*
 * Builds CommercialDocumentDto records from CommercialDocument entities. ToDto copies the entity's
 * fields in constructor order and takes an already-resolved parent label. ToDtoAsync builds that
 * label by asking the repository for the number of each origin document, then calls ToDto.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Mapping;

public static class CommercialDocumentMapping
{
    public static CommercialDocumentDto ToDto(CommercialDocument document, string? parentNumber)
        => new(document.Id, document.CompanyId, document.Type, document.Status, document.Number,
            document.Reference, document.Date, document.ThirdId, document.ExerciceId, document.ParentId,
            parentNumber, document.CommercialId, document.ConditionId, document.ShippingModeId,
            document.ProjectId, document.Notes, document.Discount, document.RetentionRate,
            document.Lines, document.Taxes, document.Charges, document.Totals, document.Etag,
            document.CreatedAt, document.CreatedBy, document.ReturnsStock);

    /// <summary>Résout les pièces d'origine pour remplir le libellé composite du DTO.</summary>
    public static async Task<CommercialDocumentDto> ToDtoAsync(
        this IDocumentRepository repository, CommercialDocument document, CancellationToken cancellationToken)
    {
        var numbers = new List<string>();
        foreach (var originId in document.OriginIds)
        {
            // Each origin costs one awaited repository call, and the calls run one after another.
            var number = await repository.GetNumberAsync(originId, cancellationToken);
            // Origins whose number comes back null are skipped, so the label lists only the
            // numbers found.
            if (number is not null)
            {
                numbers.Add(number);
            }
        }
        // Numbers are joined in OriginIds order, so origins numbered A and B give "A, B". With no
        // origins or no numbers found, parentNumber is null rather than an empty string.
        return ToDto(document, numbers.Count == 0 ? null : string.Join(", ", numbers));
    }
}
