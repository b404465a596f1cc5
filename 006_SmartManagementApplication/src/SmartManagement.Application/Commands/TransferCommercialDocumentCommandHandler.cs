/*
 * Creates a new commercial document of the requested type from an existing document of the current
 * company. It resolves the exercice for the date, reserves a number for the target type and
 * assigns the commercial. When an order becomes a delivery or receipt, the lines are rebuilt from
 * what the order backlog still shows as outstanding. The source and the new document are saved
 * together, and the new one is then reloaded for the DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Transfère un document commercial vers un autre type de document du cycle.
/// </summary>
public sealed class TransferCommercialDocumentCommandHandler : IHandler<TransferCommercialDocumentCommand, CommercialDocumentDto>
{
    /// <summary>
    /// The report repository is optional; without it, order transfers keep whatever lines the
    /// domain transfer produces.
    /// </summary>
    public TransferCommercialDocumentCommandHandler(IDocumentRepository repository, IExerciceRepository exercices, INumberingPolicyRepository numberingPolicies, ICompanyScopeProvider companyScope, IAccountService accounts, IReportRepository? reports = null)
    {
        _repository = repository;
        _exercices = exercices;
        _numberingPolicies = numberingPolicies;
        _companyScope = companyScope;
        _accounts = accounts;
        _reports = reports;
    }

    private readonly IDocumentRepository _repository;
    private readonly IExerciceRepository _exercices;
    private readonly INumberingPolicyRepository _numberingPolicies;
    private readonly ICompanyScopeProvider _companyScope;
    private readonly IAccountService _accounts;
    private readonly IReportRepository? _reports;

    public async Task<CommercialDocumentDto> HandleAsync(TransferCommercialDocumentCommand command, CancellationToken cancellationToken = default)
    {
        var companyId = _companyScope.CurrentCompanyId;
        var source = await _repository.GetByIdAsync(command.SourceId, cancellationToken);
        // A document belonging to another company gets the same error as a missing one.
        if (source is null || source.CompanyId != companyId)
        {
            throw new SmartManagement.Domain.Exceptions.DomainException("The document does not exist.");
        }

        if (!source.CanTransferTo(command.Target))
        {
            throw new SmartManagement.Domain.Exceptions.DomainException($"This document cannot be transferred into a {command.Target}.");
        }

        var commercialId = await _accounts.ResolveCommercialAsync(source.CommercialId, null, cancellationToken);
        // With no date in the command, today's local date is used, and that date also selects the
        // exercice.
        var date = command.Date ?? DateOnly.FromDateTime(DateTime.Today);
        var exercice = await DocumentSupport.ResolveExerciceAsync(_exercices, companyId, date, cancellationToken);
        var number = await DocumentSupport.ReserveNumberAsync(_numberingPolicies, companyId, command.Target, cancellationToken);

        // Livraison ou réception (total ou partielle) : on ne recopie que ce qui n'a pas encore
        // été couvert par les documents déjà produits depuis ce bon. Une seule source d'information
        // partagée avec la page « commandes à livrer », pour que les deux ne divergent jamais ;
        // on consomme le reste produit par produit en respectant l'ordre des lignes du bon.
        IReadOnlyList<SmartManagement.Domain.ValueObjects.CommercialDocumentLine>? carriedLines = null;
        // Only order-to-delivery and order-to-receipt transfers with reports available qualify;
        // any other case leaves carriedLines null.
        var derivesFromOrder = _reports is not null
            && (source.Type is DocumentType.CustomerOrder or DocumentType.SupplierOrder)
            && (command.Target is DocumentType.GoodDelivery or DocumentType.GoodReceipt);
        if (derivesFromOrder)
        {
            // The backlog is queried for the order's side and third party, then narrowed to the
            // rows of this order.
            var backlog = (await _reports!.GetOrderBacklogAsync(new ReportFilter(DocumentTypeRules.Side(source.Type), null, null, source.ThirdId, null, null), false, cancellationToken))
                .Where(row => row.DocumentId == source.Id)
                .ToList();
            // Each product maps to a queue of remaining quantities in backlog row order, so
            // repeated products consume one row per line.
            var queue = backlog.GroupBy(row => row.ProductId)
                .ToDictionary(group => group.Key, group => new Queue<decimal>(group.Select(row => row.Remaining)));
            var lines = new List<SmartManagement.Domain.ValueObjects.CommercialDocumentLine>();
            lines.AddRange(source.Lines.Select(line =>
            {
                // Lines whose product has no backlog row, or whose queue is used up, are dropped.
                // Example: product P on three order lines with backlog remainders 3 and 5 gives
                // quantities 3 then 5, and the third P line is dropped.
                if (!queue.TryGetValue(line.ProductId, out var remaining) || remaining.Count <= 0)
                {
                    return null;
                }

                // The copy keeps the order line's other values but takes the remaining quantity,
                // with Id and SourceDocumentId cleared.
                return line with { Id = Guid.Empty, Quantity = remaining.Dequeue(), SourceDocumentId = null };
            }).OfType<SmartManagement.Domain.ValueObjects.CommercialDocumentLine>());
            carriedLines = lines;
            if (carriedLines.Count == 0)
            {
                throw new SmartManagement.Domain.Exceptions.DomainException($"Tout ce qui a été commandé sur {source.Number} est déjà {(command.Target == DocumentType.GoodDelivery ? "livré" : "réceptionné")}.");
            }
        }

        var document = source.TransferTo(command.Target, number, date, exercice.Id);
        if (carriedLines is not null)
        {
            document.ReplaceLines(carriedLines);
        }

        // Only the commercial changes here; the other details are written back unchanged.
        document.SetDetails(document.Reference, commercialId, document.ConditionId, document.ShippingModeId, document.ProjectId, document.Notes);
        document.SetCreatedBy(_companyScope.CurrentUserId);
        await _repository.SaveAsync([source, document], cancellationToken);
        // If the reload finds nothing, the in-memory document is mapped instead.
        var reloaded = await _repository.GetByIdAsync(document.Id, cancellationToken) ?? document;
        return Mapping.CommercialDocumentMapping.ToDto(reloaded, source.Number);
    }
}
