/*
 * Creates or updates a company's commercial document from a save command and returns the stored
 * result as a DTO. The handler resolves the commercial and checks that the third party belongs to
 * the current company and sits on the side the document type expects. It then turns the submitted
 * lines, taxes and charges into value objects, which `Apply` copies onto the document. An update
 * loads the existing document and keeps the source document of each line whose product is
 * unchanged. A creation validates on a provisional document before reserving a number, then saves,
 * reloads and maps the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>Creates or updates a commercial document. A null ID means a creation.</summary>
public sealed class SaveCommercialDocumentCommandHandler(
    IDocumentRepository repository,
    IThirdRepository thirds,
    IProductRepository products,
    ILookupRepository lookups,
    IExerciceRepository exercices,
    INumberingPolicyRepository numberingPolicies,
    ICompanyScopeProvider companyScope,
    IAccountService accounts) : IHandler<SaveCommercialDocumentCommand, CommercialDocumentDto>
{
    public async Task<CommercialDocumentDto> HandleAsync(SaveCommercialDocumentCommand command, CancellationToken cancellationToken = default)
    {
        // Read once and used to scope the third party, the existing document, exercice resolution
        // and number reservation.
        var companyId = companyScope.CurrentCompanyId;
        // Because the command is a record, `with` gives a copy whose `CommercialId` is the
        // resolved value, and `Apply` later uses that value.
        command = command with { CommercialId = await accounts.ResolveCommercialAsync(command.CommercialId, command.Id, cancellationToken) };
        var third = await thirds.GetByIdAsync(command.ThirdId, cancellationToken);
        // A missing third party, one from another company and one of the wrong side all raise the
        // same message.
        if (third is null || third.CompanyId != companyId || third.Type != command.Type.Side())
        {
            throw new DomainException(command.Type.Side() == ThirdType.Customer
                ? "The selected customer does not exist."
                : "The selected supplier does not exist.");
        }

        // Content is built before either branch, so unknown products, tax types or VAT rates fail
        // before a document is loaded or a number reserved.
        var content = await BuildContentAsync(command, third, cancellationToken);
        // The exercice comes from the submitted date and is used both by `SetDate` and by the
        // constructors in the creation branch.
        var exercice = await DocumentSupport.ResolveExerciceAsync(exercices, companyId, command.Date, cancellationToken);
        CommercialDocument document;
        if (command.Id is { } id)
        {
            document = await repository.GetByIdAsync(id, cancellationToken) ?? throw new DomainException("The document does not exist.");
            // A document of another company gets the same message as a missing one.
            if (document.CompanyId != companyId)
            {
                throw new DomainException("The document does not exist.");
            }

            if (document.Type != command.Type)
            {
                throw new DomainException("The type of a document cannot be changed.");
            }

            // Optimistic check: only blocks if the caller supplied the ETag it saw when it opened the document.
            if (command.Etag is not null && command.Etag != document.Etag)
            {
                throw new DomainException("The document has been modified by someone else since it was opened: reopen it.");
            }

            document.SetDate(command.Date, exercice.Id);
            document.SetThird(third.Id);
            // Old lines are indexed by ID, so a submitted line with the ID of an old line on
            // product P keeps that line's source document while P is still submitted; a new ID or
            // a changed product gets null.
            var origins = document.Lines.ToDictionary(l => l.Id);
            // A line keeps its source document as long as its product is unchanged.
            content = content with
            {
                Lines = content.Lines.Select(l => l with { SourceDocumentId = origins.TryGetValue(l.Id, out var old) && old.ProductId == l.ProductId ? old.SourceDocumentId : null }).ToList()
            };
            Apply(document, command, content);
        }
        else
        {
            // Validated on a provisional document first so that no number is reserved for a rejected one.
            Apply(new CommercialDocument(companyId, command.Type, "-", command.Date, third.Id, exercice.Id), command, content);
            // The number is a constructor argument, so the real document is built again with it
            // and `Apply` runs a second time on the same content.
            var number = await DocumentSupport.ReserveNumberAsync(numberingPolicies, companyId, command.Type, cancellationToken);
            document = new CommercialDocument(companyId, command.Type, number, command.Date, third.Id, exercice.Id);
            Apply(document, command, content);
            // The creator is recorded only on creation.
            document.SetCreatedBy(companyScope.CurrentUserId);
        }

        await repository.SaveAsync(document, cancellationToken);
        // The document is reloaded after saving so the DTO reflects the stored state. If the
        // reload returns null, the in-memory document is mapped instead.
        var saved = await repository.GetByIdAsync(document.Id, cancellationToken) ?? document;
        return await CommercialDocumentMapping.ToDtoAsync(repository, saved, cancellationToken);
    }

    /// <summary>Fills in a document from submitted lines and adjustments.</summary>
    private static void Apply(CommercialDocument document, SaveCommercialDocumentCommand command, Content content)
    {
        document.SetDetails(command.Reference, command.CommercialId, command.ConditionId, command.ShippingModeId, command.ProjectId, command.Notes);
        document.ReplaceLines(content.Lines);
        document.ReplaceTaxes(content.Taxes);
        document.ReplaceCharges(content.Charges);
        document.SetAdjustments(command.Discount, command.RetentionRate);
        if (document.Type.IsCreditNote())
        {
            // Only credit notes get this flag, and an absent value means true; other types leave
            // it untouched.
            document.SetReturnsStock(command.ReturnsStock ?? true);
        }
    }

    /// <summary>Interprets the submitted lines against the products of the company and the VAT rates.</summary>
    private async Task<Content> BuildContentAsync(SaveCommercialDocumentCommand command, Third third, CancellationToken cancellationToken)
    {
        // Maps VAT ID to rate and is shared by the line and charge validation.
        var vatRates = (await lookups.ListVatRatesAsync(cancellationToken)).ToDictionary(v => v.Id, v => v.Rate);
        var lines = await BuildLinesAsync(command, third, vatRates, cancellationToken);

        var taxes = new List<DocumentTaxLine>();
        // Tax types are only queried when taxes are submitted; a null or empty list yields no
        // taxes.
        if (command.Taxes is { Count: > 0 })
        {
            var types = (await lookups.ListRatedReferenceDataAsync("OtherTax", cancellationToken)).ToDictionary(t => t.Id);
            foreach (var line in command.Taxes)
            {
                if (!types.TryGetValue(line.TaxTypeId, out var type))
                {
                    throw new DomainException("An other tax references a tax type that does not exist.");
                }

                // A missing ID becomes `Guid.Empty`. The rate falls back from the line to the tax
                // type, then to 0: no line rate and a type rate of 5 gives 5, and both absent
                // gives 0.
                taxes.Add(new DocumentTaxLine(line.Id ?? Guid.Empty, type.Id, type.Label, line.ProductId, line.Rate ?? type.Rate ?? 0, 0m));
            }
        }

        var charges = new List<DocumentChargeLine>();
        // As for taxes, charge types are only queried when charges are submitted.
        if (command.Charges is { Count: > 0 })
        {
            var types = (await lookups.ListRatedReferenceDataAsync("OtherCharge", cancellationToken)).ToDictionary(t => t.Id);
            foreach (var line in command.Charges)
            {
                if (!types.TryGetValue(line.ChargeTypeId, out var type))
                {
                    throw new DomainException("An other charge references a charge type that does not exist.");
                }

                // With no VAT ID the charge keeps a rate of 0; a VAT ID that is not in the table
                // throws instead.
                var vatRate = 0m;
                if (line.VatId is { } vat && !vatRates.TryGetValue(vat, out vatRate))
                {
                    throw new DomainException($"The VAT rate of '{type.Label}' does not exist.");
                }

                // The submitted rate and amount are passed through as they are, along with the VAT
                // ID and its looked-up rate.
                charges.Add(new DocumentChargeLine(line.Id ?? Guid.Empty, type.Id, type.Label, line.Rate, line.Amount, line.VatId, vatRate));
            }
        }

        return new Content(lines, taxes, charges);
    }

    /// <summary>Validates and transforms the submitted lines into immutable value objects.</summary>
    private Task<IReadOnlyList<CommercialDocumentLine>> BuildLinesAsync(
        SaveCommercialDocumentCommand command,
        Third third,
        Dictionary<Guid, decimal> vatRates,
        CancellationToken cancellationToken) =>
        DocumentSupport.BuildLinesAsync(products, companyScope.CurrentCompanyId, command.Lines, third, vatRates, cancellationToken);

    /// <summary>
    /// Carries the validated lists from `BuildContentAsync` to `Apply`, and a creation applies it
    /// to both the provisional and the numbered document.
    /// </summary>
    private sealed record Content(
        IReadOnlyList<CommercialDocumentLine> Lines,
        IReadOnlyList<DocumentTaxLine> Taxes,
        IReadOnlyList<DocumentChargeLine> Charges);
}
