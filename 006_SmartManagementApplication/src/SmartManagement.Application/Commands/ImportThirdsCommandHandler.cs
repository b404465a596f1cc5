/*
 * Imports customers or suppliers of one type from parsed file lines in two passes. The first pass
 * takes the lines in row order, validates each one against a snapshot loaded once for all numbers
 * and parent references, and classifies it as create, update or error. The second pass reserves
 * codes for the creations, copies the filled values onto new or existing thirds and builds one
 * result per line. With DryRun nothing is reserved or saved, so the same counts and messages serve
 * as a preview; otherwise the non-error thirds are saved in one batch.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Importe les tiers d'un fichier : un tiers existant est retrouvé par son numéro (code) et mis à jour
/// avec les valeurs renseignées ; un tiers absent est créé avec un code automatique. Les statuts
/// juridiques, familles, commerciaux, conditions de paiement et tiers parents sont retrouvés par leur
/// code ou leur libellé ; une valeur inconnue est signalée et ignorée. Chaque ligne répond :
/// créé / mis à jour / erreur.
/// </summary>
public sealed class ImportThirdsCommandHandler(
    IThirdImportRepository repository,
    INumberingPolicyRepository numberingPolicyRepository,
    ICompanyScopeProvider companyScope)
    : IHandler<ImportThirdsCommand, ThirdImportResultDto>
{
    /// <summary>Plafond du nombre de lignes d'un fichier d'import.</summary>
    public const int MaxLines = 10_000;

    public async Task<ThirdImportResultDto> HandleAsync(ImportThirdsCommand command, CancellationToken cancellationToken = default)
    {
        ThirdSupport.Numbering(command.Type);
        if (command.Lines is not { Count: > 0 })
            throw new DomainException("Le fichier ne contient aucun tiers à importer.");
        if (command.Lines.Count > MaxLines)
            throw new DomainException($"Le fichier contient plus de {MaxLines} lignes : découpez-le en plusieurs fichiers.");

        // Collects every number and parent reference, trimmed and deduplicated ignoring case, so
        // that the snapshot holds each third a line may update or name as parent. Blank values
        // drop out through Clean and OfType.
        var keys = command.Lines.SelectMany(line => new[] { Clean(line.Number), Clean(line.Parent) })
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var snapshot = await repository.LoadAsync(command.Type, keys, cancellationToken);
        var companyId = companyScope.CurrentCompanyId;

        var rows = new List<(ThirdImportLine Line, ThirdImportAction Action, Third? Existing, List<string> Messages)>();
        var numbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ordering by RowNumber puts the duplicate-number message on the second and later
        // occurrences, in file order.
        foreach (var line in command.Lines.OrderBy(line => line.RowNumber))
        {
            var messages = new List<string>();
            var number = Clean(line.Number);
            var existing = number is null ? null
                : snapshot.Thirds.FirstOrDefault(t => string.Equals(t.Code, number, StringComparison.OrdinalIgnoreCase));
            if (Clean(line.Name) is null)
                messages.Add("Le nom ou la raison sociale est obligatoire.");
            // HashSet.Add returns false for a number already seen, compared ignoring case, so
            // "C001" and "c001" collide.
            if (number is not null && !numbers.Add(number))
                messages.Add($"Le numéro « {number} » figure plusieurs fois dans le fichier.");
            // A new number is refused when the snapshot lists it among codes of another type; a
            // null list counts as no conflict.
            if (existing is null && number is not null && snapshot.OtherTypeCodes?.Contains(number, StringComparer.OrdinalIgnoreCase) == true)
                messages.Add($"Le numéro « {number} » est déjà celui d'un tiers d'un autre type.");
            messages.AddRange(MoroccanIdentifiers.Check(line.Ice, line.Rib, line.Email));
            if (line.GuaranteedCredit is < 0)
                messages.Add("Le plafond d'encours ne peut pas être négatif.");
            // Any message at this stage, including identifier checks, makes the whole line an
            // error. Messages that Apply adds later leave the action unchanged.
            var action = messages.Count > 0 ? ThirdImportAction.Error
                : existing is null ? ThirdImportAction.Create : ThirdImportAction.Update;
            rows.Add((line, action, existing, messages));
        }

        var valid = rows.Where(row => row.Action != ThirdImportAction.Error).ToList();
        // One code per creation is reserved in a single call. A dry run, or a file with no valid
        // line, reserves none, which is why the dry-run branch below never indexes codes.
        var codes = command.DryRun || valid.Count == 0
            ? []
            : await ThirdSupport.ReserveCodesAsync(numberingPolicyRepository, companyId, command.Type,
                valid.Count(row => row.Action == ThirdImportAction.Create), cancellationToken);

        var thirds = new List<Third>();
        var created = new HashSet<Guid>();
        var results = new List<ThirdImportLineResultDto>();
        var nextCode = 0;
        foreach (var row in rows)
        {
            var code = row.Existing?.Code ?? Clean(row.Line.Number);
            if (row.Action != ThirdImportAction.Error)
            {
                var third = row.Existing
                    ?? new Third(companyId, command.Type, command.DryRun ? code ?? "-" : codes[nextCode++], row.Line.Name);
                Apply(third, row.Line, snapshot, row.Messages);
                if (row.Existing is null)
                {
                    third.SetCreatedBy(companyScope.CurrentUserId);
                    created.Add(third.Id);
                    // A created line reports its reserved code, or no code in a dry run, where no
                    // real code exists.
                    code = command.DryRun ? null : third.Code;
                }
                else third.SetUpdatedBy(companyScope.CurrentUserId);
                thirds.Add(third);
            }
            results.Add(new ThirdImportLineResultDto(row.Line.RowNumber, row.Action, code, Clean(row.Line.Name), row.Messages));
        }

        var applied = !command.DryRun && thirds.Count > 0;
        if (applied)
            await repository.SaveAsync(new ThirdImportBatch(thirds, created), cancellationToken);

        // The counts come from the first pass, so a dry run reports the same figures as the real
        // import.
        return new ThirdImportResultDto(
            applied,
            Created: rows.Count(row => row.Action == ThirdImportAction.Create),
            Updated: rows.Count(row => row.Action == ThirdImportAction.Update),
            Rejected: rows.Count(row => row.Action == ThirdImportAction.Error),
            Lines: results);
    }

    /// <summary>Reporte sur le tiers les valeurs renseignées de la ligne ; une case vide garde la valeur existante.</summary>
    private static void Apply(Third third, ThirdImportLine line, ThirdImportSnapshot snapshot, List<string> messages)
    {
        // Fields the file does not carry (accounting code, capital, website, exemption) are passed
        // back unchanged. Only a null cell falls back to the current value, and the identifier and
        // contact fields are not cleaned first.
        third.UpdateName(line.Name);
        var legalStatus = Find(snapshot.LegalStatuses.Select(i => (i.Id, i.Code, i.Label)), line.LegalStatus, "Statut juridique", messages);
        third.SetDetails(legalStatus ?? third.LegalStatusId, third.AccountingCode);

        var family = Find(snapshot.Families.Select(i => (i.Id, i.Code, i.Label)), line.Family, "Famille", messages);
        // The third itself is excluded, so a line naming itself as parent is reported as not
        // found. A found parent turns the category to Sub; without one, the category is kept.
        var parent = Find(snapshot.Thirds.Where(t => t.Id != third.Id).Select(t => (t.Id, t.Code, t.Name)), line.Parent, "Tiers parent", messages);
        third.SetClassification(parent is null ? third.Category : ThirdCategory.Sub, parent ?? third.ParentId, family ?? third.FamilyId);

        third.SetLegalIdentifiers(line.Ice ?? third.Ice, line.TaxIdentifier ?? third.TaxIdentifier,
            line.TradeRegister ?? third.TradeRegister, line.PatentNumber ?? third.PatentNumber,
            line.CnssNumber ?? third.CnssNumber, third.Capital);
        third.SetContactInfo(line.Phone ?? third.Phone, line.Mobile ?? third.Mobile, line.Fax ?? third.Fax,
            line.Email ?? third.Email, third.WebSite);

        // Commercials and payment terms have no code, so they match on label only; an empty code
        // never equals a non-empty key.
        var commercial = Find(snapshot.Commercials.Select(i => (i.Id, string.Empty, i.Label)), line.Commercial, "Commercial", messages);
        third.SetCommercialTerms(commercial ?? third.CommercialId, third.IsExempt, line.GuaranteedCredit ?? third.GuaranteedCredit);

        var term = Find((snapshot.PaymentTerms ?? []).Select(i => (i.Id, string.Empty, i.Label)), line.PaymentTerm, "Condition de paiement", messages);
        third.SetPaymentTerm(term ?? third.PaymentTermId);

        // A RIB replaces only the account number of the existing bank account; when there is none
        // yet, a new account is built around it before being compacted.
        if (Clean(line.Rib) is { } rib)
            third.SetBank(third.BankId, ThirdSupport.CompactRib(
                (third.BankAccount ?? new BankAccount(string.Empty, null, rib, null, null, null)) with { AccountNumber = rib }));

        // This runs only when an address line or a city is given. The head-office address is
        // rebuilt from the filled cells over its current values, keeps its id, and moves to the
        // front while other addresses stay.
        if (Clean(line.AddressLine1) is not null || Clean(line.City) is not null)
        {
            var current = third.Addresses.FirstOrDefault(a => a.Type == AddressType.HeadOffice);
            var address = new Address(current?.Id ?? Guid.NewGuid(), current?.Label ?? "Siège",
                Clean(line.AddressLine1) ?? current?.Line1 ?? string.Empty, Clean(line.AddressLine2) ?? current?.Line2,
                Clean(line.City) ?? current?.City ?? string.Empty, Clean(line.ZipCode) ?? current?.ZipCode,
                Clean(line.Country) ?? current?.Country ?? string.Empty, AddressType.HeadOffice);
            third.ReplaceAddresses(third.Addresses.Where(a => a != current).Prepend(address).ToList());
        }
    }

    /// <summary>L'élément dont le code ou le libellé répond à la valeur ; une valeur inconnue est signalée.</summary>
    private static Guid? Find(IEnumerable<(Guid Id, string Code, string Label)> items, string? value, string field, List<string> messages)
    {
        if (Clean(value) is not { } key) return null;
        var match = items.FirstOrDefault(i => string.Equals(i.Code, key, StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(i.Label, key, StringComparison.OrdinalIgnoreCase));
        // No match gives the default tuple, whose Id is Guid.Empty; that is how a miss is
        // detected.
        if (match.Id != Guid.Empty) return match.Id;
        messages.Add($"{field} « {key} » introuvable : la valeur est ignorée.");
        return null;
    }

    /// <summary>
    /// Blank or whitespace input becomes null and anything else is trimmed, so " C1 " matches "C1".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
