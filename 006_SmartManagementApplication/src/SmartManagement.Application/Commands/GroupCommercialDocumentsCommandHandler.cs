/*
 * Merges two or more distinct documents of the current company into one newly numbered customer or
 * supplier invoice. Each source is loaded by id, and the handler throws if any is missing or
 * belongs to another company. The domain then validates the sources and builds the group. The
 * invoice date defaults to today and selects the exercice. The sources and the group are saved in
 * one call, then the group is reloaded and mapped to a DTO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Fusionne plusieurs documents saisis séparément en une facture unique.
/// </summary>
public sealed record GroupCommercialDocumentsCommand(
    IReadOnlyList<Guid> SourceIds,
    DateOnly? Date = null);

public sealed class GroupCommercialDocumentsCommandHandler(
    IDocumentRepository repository,
    IExerciceRepository exercices,
    INumberingPolicyRepository numberingPolicies,
    ICompanyScopeProvider companyScope,
    IAccountService accounts)
    : IHandler<GroupCommercialDocumentsCommand, CommercialDocumentDto>
{
    public async Task<CommercialDocumentDto> HandleAsync(GroupCommercialDocumentsCommand command, CancellationToken cancellationToken = default)
    {
        // The request fails on null, on fewer than two ids, or on any repeated id; for example [a,
        // a, b] has 2 distinct ids out of 3, so it is rejected.
        if (command.SourceIds == null || command.SourceIds.Count < 2 || command.SourceIds.Distinct().Count() != command.SourceIds.Count)
        {
            throw new DomainException("Sélectionnez au moins deux pièces distinctes.");
        }

        var sources = new List<CommercialDocument>();
        foreach (var id in command.SourceIds)
        {
            var document = await repository.GetByIdAsync(id, cancellationToken);
            // A document from another company gives the same error as a missing one.
            if (document is null || document.CompanyId != companyScope.CurrentCompanyId)
            {
                throw new DomainException("Une pièce sélectionnée n'existe pas dans ce dossier.");
            }
            sources.Add(document);
        }

        CommercialDocument.EnsureCanGroup(sources);

        // Only the first source's commercial is resolved, and it is later written onto the group.
        var commercialId = await accounts.ResolveCommercialAsync(sources[0].CommercialId, null, cancellationToken);
        var date = command.Date ?? DateOnly.FromDateTime(DateTime.Today);
        var exercice = await DocumentSupport.ResolveExerciceAsync(
            exercices, companyScope.CurrentCompanyId, date, cancellationToken);

        // Only the first source decides the target: a customer side gives a customer invoice, and
        // any other side gives a supplier invoice.
        var target = DocumentTypeRules.Side(sources[0].Type) == ThirdType.Customer ? DocumentType.CustomerInvoice : DocumentType.SupplierInvoice;
        // The number comes from the target invoice type's policy, not from the sources' types.
        var number = await DocumentSupport.ReserveNumberAsync(numberingPolicies, companyScope.CurrentCompanyId, target, cancellationToken);

        var group = CommercialDocument.GroupIntoInvoice(sources, number, date, exercice.Id);
        // This keeps the group's own details and replaces only the commercial with the resolved
        // one.
        group.SetDetails(group.Reference, commercialId, group.ConditionId, group.ShippingModeId, group.ProjectId, group.Notes);
        group.SetCreatedBy(companyScope.CurrentUserId);
        // The sources are saved together with the group, so whatever state GroupIntoInvoice left
        // on them is stored alongside the new invoice.
        await repository.SaveAsync([.. sources, group], cancellationToken);

        // The stored form is mapped, falling back to the in-memory group if the lookup returns
        // null.
        var saved = await repository.GetByIdAsync(group.Id, cancellationToken) ?? group;
        return await CommercialDocumentMapping.ToDtoAsync(repository, saved, cancellationToken);
    }
}
