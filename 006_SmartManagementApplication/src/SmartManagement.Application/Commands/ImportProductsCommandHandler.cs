/*
 * Imports a batch of product lines, either as a dry run that only reports or as a real run that
 * saves. Each line is checked, matched to an existing product or marked for creation, and then
 * saved. Every key in the file is gathered so the repository can load one snapshot, and a stateful
 * Planner walks the lines in row order against that snapshot to give each line a RowPlan: create,
 * update or error. Product numbers for new products without a code are taken from the numbering
 * policy only on a real run. All new products, updated products, opening stock entries and added
 * reference data then go to the repository in a single batch.
 */
using System.Globalization;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Importe les articles d'un fichier (import migration articles) :
///  - met à jour un article existant (famille, unité, conditionnement, prix, stocks…) ;
///  - crée un article absent, avec son prix, sa TVA, ses stocks et, le cas échéant, son stock
///    réel (entrée d'inventaire à la date du stock initial, au prix de revient de l'article) ;
///  - pour chaque ligne, répond : créé / mis à jour / erreur.
/// Les familles et conditionnements absents sont ajoutés au paramétrage.
/// </summary>
public sealed class ImportProductsCommandHandler(
    IProductImportRepository repository,
    INumberingPolicyRepository numberingPolicyRepository,
    ICompanyScopeProvider companyScope)
    : IHandler<ImportProductsCommand, ProductImportResultDto>
{
    /// <summary>Plafond du nombre de lignes d'un fichier d'import (garde-fou contre les fichiers énormes).</summary>
    public const int MaxLines = 10_000;

    public async Task<ProductImportResultDto> HandleAsync(
        ImportProductsCommand command, CancellationToken cancellationToken = default)
    {
        if (command.Lines is not { Count: > 0 })
            throw new DomainException("Le fichier ne contient aucun article à importer.");
        if (command.Lines.Count > MaxLines)
            throw new DomainException($"Le fichier contient plus de {MaxLines} lignes : découpez-le en plusieurs fichiers.");

        // Lookup keys for the snapshot are the cleaned code, reference and bar code of each line.
        // The designation is added only when a line has none of those three, because the planner
        // then checks it against existing designations. Keys are deduplicated case-insensitively,
        // so "ab1" and "AB1" are sent once.
        var references = command.Lines
            .SelectMany(line => new[]
            {
                Clean(line.Code), Clean(line.Reference), Clean(line.BarCode),
                Clean(line.Code) is null && Clean(line.Reference) is null && Clean(line.BarCode) is null
                    ? Clean(line.Designation) : null
            })
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The planner reads the snapshot's products, customers, warehouses and reference data, so
        // it must cover every key gathered above.
        var snapshot = await repository.LoadAsync(references, cancellationToken);

        // One planner serves every line and keeps state between them (duplicate codes, matched
        // products, added reference data). Sorting by RowNumber means the first occurrence in the
        // file is accepted and later duplicates are rejected.
        var planner = new Planner(snapshot, companyScope.CurrentCompanyId);
        var rows = command.Lines
            .OrderBy(line => line.RowNumber)
            .Select(planner.Plan)
            .ToList();

        // Numérotation des articles : seuls les codes explicitement fournis sont conservés ; un code au
        // format de la numérotation automatique est remplacé par un nouveau numéro.
        var policy = await CodeSupport.PolicyAsync(
            numberingPolicyRepository, companyScope.CurrentCompanyId, NumberingType.Product, "ART", cancellationToken);
        // A file code that looks like an automatically generated one is dropped so that it cannot
        // clash with the numbering sequence. The row then takes the same path as a creation with
        // no code.
        foreach (var row in rows.Where(row => row.Action == ProductImportAction.Create && row.Code is not null && policy.IsGeneratedFormat(row.Code)))
        {
            row.Messages.Add("Le code « " + row.Code + " » a le format de la numérotation automatique : un nouveau code sera généré.");
            row.Code = null;
        }
        var valid = rows.Where(row => row.Action != ProductImportAction.Error).ToList();
        // A dry run, or a file with no valid line, returns the plan as computed. Nothing is
        // numbered and nothing is saved.
        if (command.DryRun || valid.Count == 0)
            return Result(rows, planner, applied: false);

        // Numbers are handed out in row order, only to valid creations that still have no code.
        // The policy is saved once, after all of them are taken.
        var autoCreations = valid.Where(row => row.Action == ProductImportAction.Create && row.Code is null).ToList();
        if (autoCreations.Count > 0)
        {
            foreach (var row in autoCreations)
            {
                // Takes the policy's next number for this row, then advances the policy so the
                // next row gets a new one.
                row.Code = policy.NextNumber();
                policy.Advance();
            }
            await numberingPolicyRepository.SaveAsync(policy, cancellationToken);
        }

        var products = new List<Product>();
        var stocks = new List<ProductOpeningStock>();
        foreach (var row in valid)
        {
            // Updates have already been applied to the snapshot entity during planning by
            // PlanUpdate, so here the row only records the current user and joins the batch.
            if (row.Existing is { } existing)
            {
                existing.SetUpdatedBy(companyScope.CurrentUserId);
                products.Add(existing);
                continue;
            }

            // The product is built again with its final code. Planning ran the same Apply closure
            // on a placeholder product coded "-" only to surface domain errors early.
            var product = new Product(companyScope.CurrentCompanyId, row.Code!, row.Designation!);
            row.Apply!(product);
            product.SetCreatedBy(companyScope.CurrentUserId);
            products.Add(product);
            // OpeningStock is only planned for a positive file stock. The entry uses the cost
            // price that the new product's pricing has just computed.
            if (row.OpeningStock is var (warehouseId, quantity))
                stocks.Add(new ProductOpeningStock(product.Id, warehouseId, quantity, product.Prices.CostPrice));
        }

        // The stock date defaults to today with the time removed. The batch label is "IMP-ART-"
        // followed by that date as yyyyMMdd.
        var stockDate = (command.StockDate ?? DateTime.Today).Date;
        var batch = new ProductImportBatch(
            planner.NewReferenceData, products, stocks, DateOnly.FromDateTime(stockDate), "IMP-ART-" + stockDate.ToString("yyyyMMdd"));
        await repository.SaveAsync(batch, cancellationToken);
        return Result(rows, planner, applied: true);
    }

    /// <summary>
    /// Builds the response from the row plans. StockEntries counts only creations that carry an
    /// opening stock, since stock on existing products is ignored. Each line shows the existing
    /// product's code and designation when there is one, otherwise the planned values.
    /// </summary>
    private static ProductImportResultDto Result(
        IReadOnlyList<RowPlan> rows, Planner planner, bool applied)
    {
        return new ProductImportResultDto(
            applied,
            Created: rows.Count(row => row.Action == ProductImportAction.Create),
            Updated: rows.Count(row => row.Action == ProductImportAction.Update),
            Rejected: rows.Count(row => row.Action == ProductImportAction.Error),
            StockEntries: rows.Count(row => row.Action == ProductImportAction.Create && row.OpeningStock is not null),
            CreatedReferenceData: planner.NewReferenceDataLabels,
            Lines: rows.Select(row => new ProductImportLineResultDto(
                row.Line.RowNumber, row.Action,
                row.Existing?.Code ?? row.Code, row.Existing?.Designation ?? row.Designation, row.Messages)).ToList());
    }

    /// <summary>Raccourci d'une valeur texte : nulle si vide une fois rognée.</summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Normalise un texte pour comparaison : minuscules, sans accents, espaces compactés.</summary>
    private static string Normalize(string? value)
    {
        // Example: " Éclair   CAFÉ " becomes "eclair cafe". FormD splits each accented letter into
        // a base letter plus a combining mark, the mark is dropped, letters are lowercased, and
        // runs of whitespace collapse to single spaces.
        var sb = new System.Text.StringBuilder();
        foreach (var c in (value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsWhiteSpace(c) ? ' ' : char.ToLowerInvariant(c));
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Uses French formatting with up to four decimals and no trailing zeros: 12.5m gives "12,5"
    /// and 3m gives "3".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.####", French);
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Ligne du fichier et son action planifiée.</summary>
    private sealed class RowPlan(ProductImportLine line)
    {
        /// <summary>
        /// Action starts at its default value and is set by PlanCreation, PlanUpdate or the error
        /// path in Plan.
        /// </summary>
        public ProductImportLine Line { get; } = line;
        public ProductImportAction Action { get; set; }
        /// <summary>
        /// Set only for an update. It points at the snapshot product that planning has already
        /// modified.
        /// </summary>
        public Product? Existing { get; set; }
        public string? Designation { get; set; }
        /// <summary>
        /// For a creation this holds the file code, or null until a number is assigned. For an
        /// error it holds the matched product's code, if any.
        /// </summary>
        public string? Code { get; set; }
        /// <summary>
        /// Holds information notes while the row is valid. On error it is replaced by the distinct
        /// error messages only.
        /// </summary>
        public List<string> Messages { get; } = [];
        /// <summary>Affectations de l'article (création uniquement).</summary>
        public Action<Product>? Apply { get; set; }
        /// <summary>Stock réel à l'ouverture : lieu et quantité (création uniquement).</summary>
        public (Guid WarehouseId, decimal Quantity)? OpeningStock { get; set; }
    }

    /// <summary>Table de référence (familles, unités, conditionnements) avec ses ajouts éventuels.</summary>
    private sealed class ReferenceList
    {
        /// <summary>
        /// Reference data type filter, for example "ProductFamily". It is also stamped on items
        /// this list creates.
        /// </summary>
        private readonly string _type;
        /// <summary>
        /// Existing items of this type sorted by code, plus any items created during the import.
        /// Every later lookup therefore finds items that earlier rows added.
        /// </summary>
        private readonly List<ReferenceDataItemDto> _items;
        /// <summary>
        /// Items created by Resolve, including ones requested by rows that later failed.
        /// </summary>
        private readonly List<ReferenceDataItemDto> _created = [];
        /// <summary>
        /// Ids of created items that a successful row actually assigned. Only these are saved and
        /// reported.
        /// </summary>
        private readonly HashSet<Guid> _used = [];

        public ReferenceList(string type, string label, IEnumerable<ReferenceDataItemDto> items, bool addMissing = true)
        {
            _type = type;
            _items = items.Where(item => item.Type == type).OrderBy(item => item.Code).ToList();
            Label = label;
            AddMissing = addMissing;
        }

        public string Label { get; }
        public bool AddMissing { get; }

        /// <summary>Indique si le libellé ou le code figure déjà dans cette table.</summary>
        public bool Exists(string text)
        {
            var key = Normalize(text);
            // Matches on code or label after normalisation, so "Pièce" also finds an item labelled
            // "piece".
            return _items.Any(i => Normalize(i.Code) == key || Normalize(i.Label) == key);
        }

        /// <summary>Eléments effectivement utilisés par l'import (affectés à un article).</summary>
        public IEnumerable<ReferenceDataItemDto> Used => _created.Where(item => _used.Contains(item.Id));

        /// <summary>Retrouve l'élément, ou en crée une nouvelle entrée ; l'ajout n'est retenu qu'à l'import réel.</summary>
        public (ReferenceDataItemDto Item, bool Created) Resolve(string text)
        {
            var key = Normalize(text);
            // A code match is preferred over a label match, so text equal to one item's code and
            // another item's label resolves to the first item.
            var item = _items.FirstOrDefault(i => Normalize(i.Code) == key)
                ?? _items.FirstOrDefault(i => Normalize(i.Label) == key);
            if (item is null)
            {
                // New items get a fresh id, a code derived from the text and the trimmed text as
                // label. They are added to _items straight away so later rows reuse them instead
                // of creating duplicates.
                item = new ReferenceDataItemDto(Guid.NewGuid(), _type, NewCode(text), text.Trim(), null);
                _items.Add(item);
                _created.Add(item);
            }
            // Created is true while no successful row has used the item yet. If the row that
            // created it fails, the next row that uses it reports the addition again.
            return (item, _created.Contains(item) && !_used.Contains(item.Id));
        }

        /// <summary>
        /// Called by Plan only after a row passes every check. This commits the item for saving.
        /// </summary>
        public void Use(ReferenceDataItemDto item) => _used.Add(item.Id);

        /// <summary>Code de la nouvelle entrée : libellé en majuscules, sans espaces ni accents.</summary>
        private string NewCode(string text)
        {
            var sb = new System.Text.StringBuilder();
            // Letters and digits are kept and every other character becomes '-'. Runs of '-' are
            // then collapsed. Example: "Pièces détachées" gives "PIECES-DETACHEES".
            foreach (var c in Normalize(text).ToUpperInvariant())
                sb.Append(c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c : '-');
            var candidate = string.Join('-', sb.ToString().Split('-', StringSplitOptions.RemoveEmptyEntries));
            // Text with no letter or digit falls back to "IMPORT". Longer codes are cut to 40
            // characters with any trailing dash removed.
            if (candidate.Length == 0) candidate = "IMPORT";
            if (candidate.Length > 40) candidate = candidate[..40].TrimEnd('-');
            var unique = candidate;
            var suffix = 2;
            // Appends -2, -3 and so on until no item in the list has the code ignoring case. For
            // example, if "PIECES-DETACHEES" is taken the result is "PIECES-DETACHEES-2".
            while (_items.Any(item => string.Equals(item.Code, unique, StringComparison.OrdinalIgnoreCase)))
                unique = $"{candidate}-{suffix++}";
            return unique;
        }
    }

    /// <summary>Contrôle et résout les champs de référence d'une ligne de fichier.</summary>
    private sealed class Planner
    {
        /// <summary>
        /// Maximum lengths checked on the cleaned values before anything is written to a product.
        /// </summary>
        private const int CodeMaxLength = 50;
        private const int ReferenceMaxLength = 100;
        private const int DesignationMaxLength = 200;
        private const int BarCodeMaxLength = 50;
        private const int LabelMaxLength = 255;

        private readonly ProductImportSnapshot _snapshot;
        private readonly Guid _companyId;
        private readonly ReferenceList _families;
        private readonly ReferenceList _units;
        private readonly ReferenceList _packagings;
        private readonly List<ReferenceDataItemDto> _vatRates;
        /// <summary>
        /// Values already seen in earlier rows, compared case-insensitively. Failed rows also
        /// register their values, so a later duplicate is still rejected.
        /// </summary>
        private readonly HashSet<string> _codes = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _references = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _barCodes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of snapshot products already matched by an earlier row, so each existing product is
        /// updated by at most one line.
        /// </summary>
        private readonly HashSet<Guid> _matched = [];

        public Planner(ProductImportSnapshot snapshot, Guid companyId)
        {
            _snapshot = snapshot;
            _companyId = companyId;
            _families = new ReferenceList("ProductFamily", "Famille", snapshot.ReferenceData);
            // Units are matched only. An unknown unit is an error instead of a new entry.
            _units = new ReferenceList("Unit", "Unité", snapshot.ReferenceData, addMissing: false);
            _packagings = new ReferenceList("Packaging", "Conditionnement", snapshot.ReferenceData);
            // VAT rates are looked up by rate in FindVat and by id when an update keeps the
            // product's current VAT.
            _vatRates = snapshot.ReferenceData.Where(v => v.Type == "Vat").OrderBy(v => v.Code).ToList();
        }

        /// <summary>Ajouts de paramétrage retenus pour l'import.</summary>
        public IReadOnlyList<ReferenceDataItemDto> NewReferenceData =>
            [.. _families.Used, .. _units.Used, .. _packagings.Used];

        /// <summary>
        /// One label per added item, in the form "Famille : Outillage", in order families, units,
        /// packagings.
        /// </summary>
        public IReadOnlyList<string> NewReferenceDataLabels =>
            new[] { _families, _units, _packagings }
                .SelectMany(list => list.Used.Select(item => list.Label + " : " + item.Label))
                .ToList();

        /// <summary>
        /// Checks a line, gathers every error instead of stopping at the first, finds the target
        /// product, resolves referenced data, and then hands a clean line to PlanCreation or
        /// PlanUpdate. Reference items the row uses are committed only if it ends without errors.
        /// </summary>
        public RowPlan Plan(ProductImportLine line)
        {
            var row = new RowPlan(line);
            var errors = new List<string>();
            var notes = row.Messages;
            var uses = new List<(ReferenceList List, ReferenceDataItemDto Item)>();

            var code = Clean(line.Code);
            var reference = Clean(line.Reference);
            var barCode = Clean(line.BarCode);
            var designation = Clean(line.Designation);

            // The ?. comparison is false for null, so an empty value never fails a length check.
            if (code?.Length > CodeMaxLength)
                errors.Add($"Le code dépasse {CodeMaxLength} caractères.");
            if (code is not null && !_codes.Add(code))
                errors.Add("Le code « " + code + " » figure plusieurs fois dans le fichier.");
            if (reference?.Length > ReferenceMaxLength)
                errors.Add($"La référence dépasse {ReferenceMaxLength} caractères.");
            if (designation?.Length > DesignationMaxLength)
                errors.Add($"La désignation dépasse {DesignationMaxLength} caractères.");
            if (barCode?.Length > BarCodeMaxLength)
                errors.Add($"Le code-barres dépasse {BarCodeMaxLength} caractères.");
            if (reference is not null && !_references.Add(reference))
                errors.Add("La référence « " + reference + " » figure plusieurs fois dans le fichier.");
            if (barCode is not null && !_barCodes.Add(barCode))
                errors.Add("Le code-barres « " + barCode + " » figure plusieurs fois dans le fichier.");

            // Article visé : code ou référence ; sans ces repères, il est recherché sur le code-barres.
            Product? existing = null;
            // A code matches only product codes. Without a code, the reference matches either a
            // product code or a product reference. The bar code is used only when there is no code
            // and nothing else matched.
            var matches = code is not null
                ? _snapshot.Products.Where(p => Same(p.Code, code)).ToList()
                : reference is not null
                    ? _snapshot.Products.Where(p => Same(p.Code, reference) || Same(p.Reference, reference)).ToList()
                    : [];
            if (matches.Count > 1)
                errors.Add("Plusieurs articles ont la référence « " + reference + " ».");
            else if (matches.Count == 1)
                existing = matches[0];
            else if (barCode is not null && code is null)
            {
                var barMatches = _snapshot.Products.Where(p => Same(p.BarCode, barCode)).ToList();
                if (barMatches.Count > 1)
                    errors.Add("Plusieurs articles ont le code-barres « " + barCode + " ».");
                else if (barMatches.Count == 1)
                    existing = barMatches[0];
            }

            // Rejects a bar code held by any product other than the matched one. For example, a
            // new product may not reuse another product's bar code.
            if (barCode is not null)
            {
                var holder = _snapshot.Products.FirstOrDefault(p => p != existing && Same(p.BarCode, barCode));
                if (holder is not null)
                    errors.Add($"Le code-barres « {barCode} » est déjà utilisé par l'article {holder.Code}.");
            }
            if (existing is not null && !_matched.Add(existing.Id))
                errors.Add("L'article " + existing.Code + " est déjà mis à jour par une autre ligne du fichier.");
            if (existing is null && designation is null)
                errors.Add("La désignation est obligatoire pour créer un article.");

            // Sans repère, un article portant déjà cette désignation est une erreur de rapprochement.
            if (code is null && reference is null && barCode is null && designation is not null)
            {
                var sameDesignation = _snapshot.Products.FirstOrDefault(p => Same(p.Designation, designation));
                if (sameDesignation is not null)
                    errors.Add($"L'article {sameDesignation.Code} « {sameDesignation.Designation} » existe déjà : indiquez sa référence ou son code pour le mettre à jour.");
            }

            // Tables de référence.
            var familyId = ResolveReference(_families, line.Family);
            var unitId = ResolveReference(_units, line.Unit);
            var packagingId = ResolveReference(_packagings, line.Packaging);

            // Catégorie de l'article : standard par défaut ; si un client est indiqué sans type, article personnalisé.
            var category = ParseCategory(line.Type, errors);
            var customerId = FindCustomer(line.Customer, errors);
            // A customer with an empty type means a customized product. An explicit "Standard"
            // type is kept as given.
            if (category is null && customerId is not null)
                category = ProductCategory.Customized;

            var hasStockManagement = ParseYesNo(line.StockManagement, errors);
            var vat = FindVat(line.VatRate, errors);
            var warehouse = FindWarehouse(line.Warehouse, errors);
            var purchaseAccount = Clean(line.PurchaseAccount);
            var salesAccount = Clean(line.SalesAccount);
            if (purchaseAccount?.Length > Product.AccountMaxLength || salesAccount?.Length > Product.AccountMaxLength)
                errors.Add($"Un compte comptable ne doit pas dépasser {Product.AccountMaxLength} caractères.");

            if (line.BuyingPrice is < 0) errors.Add("Le prix d'achat ne peut pas être négatif.");
            if (line.SellingPrice is < 0) errors.Add("Le prix de vente ne peut pas être négatif.");
            if (line.MinimumStock is < 0 || line.MaximumStock is < 0)
                errors.Add("Les stocks minimum et maximum ne peuvent pas être négatifs.");
            // Rejects zero, negatives and more than four decimals: 1.25 passes, but 1.23456 rounds
            // to 1.2346 and fails.
            if (line.PackagingQuantity is { } packagingQuantity
                && (packagingQuantity <= 0 || decimal.Round(packagingQuantity, 4) != packagingQuantity))
                errors.Add("La quantité par conditionnement doit être positive (quatre décimales maximum).");
            if (line.Stock is { } fileStock
                && (fileStock < 0 || decimal.Round(fileStock, 4) != fileStock))
                errors.Add("Le stock doit être positif ou nul (quatre décimales maximum).");

            // PlanCreation and PlanUpdate may add their own errors. The check after this block
            // covers those errors too.
            if (errors.Count == 0)
            {
                if (existing is null)
                    PlanCreation(row, designation!, reference, barCode, category, customerId, familyId, unitId, packagingId,
                        hasStockManagement, vat, warehouse, purchaseAccount, salesAccount, errors);
                else
                    PlanUpdate(row, existing, designation, reference, barCode, category, customerId, familyId, unitId, packagingId,
                        hasStockManagement, vat, warehouse, purchaseAccount, salesAccount, errors);
            }

            if (errors.Count > 0)
            {
                // An error row carries no product, closure or stock, so the caller neither saves
                // nor counts it as a creation.
                row.Action = ProductImportAction.Error;
                row.Existing = null;
                row.Apply = null;
                row.OpeningStock = null;
                row.Designation = existing?.Designation ?? designation;
                row.Code = existing?.Code;
                notes.Clear();
                // Information notes such as added reference data are dropped. Only the distinct
                // errors are kept.
                notes.AddRange(errors.Distinct());
                return row;
            }

            // Commits the row's new reference items so they are saved and reported.
            foreach (var (list, item) in uses)
                list.Use(item);
            return row;

            // Resolves one reference column into an id. Empty text means no change on update and
            // none on creation. Each resolved item is queued in uses, and a note is added the
            // first time a new entry is requested.
            Guid? ResolveReference(ReferenceList list, string? text)
            {
                var value = Clean(text);
                if (value is null) return null;
                if (value.Length > LabelMaxLength)
                {
                    errors.Add($"{list.Label} : le libellé dépasse {LabelMaxLength} caractères.");
                    return null;
                }
                if (!list.AddMissing && !list.Exists(value))
                {
                    errors.Add(list.Label + " « " + value + " » inconnue : ajoutez-la d'abord dans le paramétrage.");
                    return null;
                }
                var (item, created) = list.Resolve(value);
                uses.Add((list, item));
                if (created)
                    notes.Add($"{list.Label} « {item.Label} » ajoutée au paramétrage (code {item.Code}).");
                return item.Id;
            }
        }

        /// <summary>
        /// Works out the values a new product would get, checks the rules specific to creation, and
        /// runs them once on a placeholder product. The Apply closure is stored on the row so the
        /// real product can be built later with its final code.
        /// </summary>
        private void PlanCreation(
            RowPlan row, string designation, string? reference, string? barCode,
            ProductCategory? category, Guid? customerId, Guid? familyId, Guid? unitId, Guid? packagingId,
            bool? hasStockManagement, (Guid Id, decimal Rate)? vat, Warehouse? warehouse,
            string? purchaseAccount, string? salesAccount, List<string> errors)
        {
            var line = row.Line;
            var categoryValue = category ?? ProductCategory.Standard;
            // Stock management defaults to yes when the column is empty.
            var stockManaged = hasStockManagement ?? true;
            if (categoryValue == ProductCategory.Customized && customerId is null)
                errors.Add("Un article personnalisé doit indiquer le client pour lequel il est fabriqué.");
            if (line.MinimumStock is { } minimum && line.MaximumStock is { } maximum && minimum > maximum)
                errors.Add("Le stock minimum ne peut pas dépasser le stock maximum.");

            // Without a warehouse in the file, the product is attached to every default warehouse
            // of the company, which may be none.
            var warehouseIds = warehouse is null
                ? _snapshot.Warehouses.Where(w => w.IsDefault).Select(w => w.Id).ToList()
                : [warehouse.Id];
            if (stockManaged && warehouseIds.Count == 0)
                errors.Add("Indiquez l'entrepôt : ce dossier n'a pas d'entrepôt par défaut.");

            // A positive stock on a product without stock management is contradictory. A zero
            // stock is accepted.
            if (line.Stock is { } preset && preset > 0 && !stockManaged)
                errors.Add("Un stock est indiqué alors que l'article ne gère pas de stock.");

            if (errors.Count > 0) return;

            // Provisoire : le code définitif est attribué avant l'enregistrement des articles créés.
            var product = new Product(_companyId, "-", designation);
            // The domain setters apply their own rules. Any DomainException they throw becomes a
            // row error instead of stopping the import.
            try
            {
                Apply(product);
            }
            catch (DomainException ex)
            {
                errors.Add(ex.Message);
                return;
            }

            row.Action = ProductImportAction.Create;
            row.Code = Clean(line.Code);
            row.Designation = product.Designation;
            row.Apply = Apply;
            if (line.SellingPrice is null)
                row.Messages.Add("Prix de vente non renseigné : 0.");
            if (vat is null)
                row.Messages.Add("TVA non renseignée : article sans TVA.");

            if (line.Stock is { } stock && stock > 0)
            {
                // The opening stock goes to the default warehouse that the probe product ended up
                // with.
                var warehouseId = product.DefaultWarehouseId!.Value;
                row.OpeningStock = (warehouseId, stock);
                var stockWarehouse = _snapshot.Warehouses.First(w => w.Id == warehouseId);
                row.Messages.Add($"Stock initial : entrée de {Format(stock)} dans l'entrepôt {stockWarehouse.Code} au prix de revient {Format(product.Prices.CostPrice)}.");
            }
            return;

            // Captures the checked values, so replaying it on the real product gives the same
            // state as the probe. Missing prices default to 0, and missing VAT gives no VAT id
            // with a rate of 0.
            void Apply(Product product)
            {
                product.SetIdentification(reference, null, barCode, null);
                product.SetStatus(ProductStatus.Active);
                product.SetClassification(categoryValue, customerId, familyId, unitId, packagingId);
                product.SetPackagingQuantity(line.PackagingQuantity);
                product.SetAccounting(purchaseAccount, salesAccount);
                product.SetPricing(PriceType.WithoutTax, line.BuyingPrice ?? 0m, 0m,
                    line.SellingPrice ?? 0m, vat?.Id, vat?.Rate ?? 0m);
                product.SetStockManagement(stockManaged, line.MinimumStock, line.MaximumStock);
                product.ReplaceWarehouses(warehouseIds);
                // The default warehouse is the first attached warehouse flagged as default.
                // FirstOrDefault returns Guid.Empty when none is, and then no default is set.
                var defaultWarehouseId = warehouseIds.FirstOrDefault(id => _snapshot.Warehouses.Any(w => w.Id == id && w.IsDefault));
                if (defaultWarehouseId != Guid.Empty)
                    product.SetDefaultWarehouse(defaultWarehouseId);
            }
        }

        /// <summary>
        /// Merges the file values into the snapshot product: empty columns keep the current value.
        /// The product's setters are applied directly, so the entity is already modified when the
        /// row is reported.
        /// </summary>
        private void PlanUpdate(
            RowPlan row, Product product, string? designation, string? reference, string? barCode,
            ProductCategory? category, Guid? customerId, Guid? familyId, Guid? unitId, Guid? packagingId,
            bool? hasStockManagement, (Guid Id, decimal Rate)? vat, Warehouse? warehouse,
            string? purchaseAccount, string? salesAccount, List<string> errors)
        {
            var line = row.Line;
            var categoryValue = category ?? product.Category;
            // The customer is kept only for customized products. It comes from the file or from
            // the product, and it is cleared when the resulting category is not customized.
            var customer = categoryValue == ProductCategory.Customized ? customerId ?? product.CustomerId : null;
            if (categoryValue == ProductCategory.Customized && customer is null)
                errors.Add("Un article personnalisé doit indiquer le client pour lequel il est fabriqué.");
            var stockManaged = hasStockManagement ?? product.HasStockManagement;
            // Turning off stock management is refused while the product still holds a non-zero
            // stock.
            if (!stockManaged && product.HasStockManagement && product.Stock != 0)
                errors.Add("L'article a du stock (" + Format(product.Stock) + ") : sa gestion de stock ne peut pas être désactivée.");

            // The file minimum and maximum are each merged with the stored value before comparing.
            // A file minimum of 10 against a stored maximum of 5 fails.
            var minimum = line.MinimumStock ?? product.MinimumStock;
            var maximum = line.MaximumStock ?? product.MaximumStock;
            if (stockManaged && minimum is { } mini && maximum is { } maxi && mini > maxi)
                errors.Add("Le stock minimum ne peut pas dépasser le stock maximum.");
            if (errors.Count > 0) return;

            try
            {
                if (designation is not null)
                    product.SetDesignation(designation);
                // A reference equal to the product's code or current reference only served to find
                // the product, so the stored reference is kept. Any other value replaces it.
                var newReference = reference is null || Same(product.Code, reference)
                    || Same(product.Reference, reference)
                    ? product.Reference
                    : reference;
                product.SetIdentification(newReference, product.Description, barCode ?? product.BarCode, product.ImagePath);
                product.SetClassification(categoryValue, customer, familyId ?? product.FamilyId,
                    unitId ?? product.UnitId, packagingId ?? product.PackagingId);
                if (line.PackagingQuantity is not null)
                {
                    product.SetPackagingQuantity(line.PackagingQuantity);
                }
                product.SetAccounting(purchaseAccount ?? product.PurchaseAccount, salesAccount ?? product.SalesAccount);
                // Pricing is recalculated only when a selling price, buying price or VAT is given.
                // Otherwise the stored pricing is left as is.
                if (line.SellingPrice is not null || line.BuyingPrice is not null || vat is not null)
                {
                    var vatId = vat?.Id ?? product.VatId;
                    // When the VAT is unchanged, its rate is looked up from the product's VAT id,
                    // falling back to 0 if that id is not among the known rates.
                    var vatRate = vat?.Rate ?? _vatRates.FirstOrDefault(v => v.Id == product.VatId)?.Rate ?? 0m;
                    var prices = product.Prices;
                    // A selling price in the file switches pricing to the before-tax price.
                    // Without one, the product keeps its current price type with its matching
                    // value: the price for Ttc, the margin for Margin, otherwise the before-tax
                    // price.
                    var (priceType, priceValue) = line.SellingPrice is { } sellingPrice
                        ? (PriceType.WithoutTax, sellingPrice)
                        : product.PriceType switch
                        {
                            PriceType.Ttc => (PriceType.Ttc, prices.Price),
                            PriceType.Margin => (PriceType.Margin, prices.Margin ?? 0m),
                            _ => (PriceType.WithoutTax, prices.WithoutTaxPrice)
                        };
                    product.SetPricing(priceType, line.BuyingPrice ?? prices.BuyingPrice, prices.LogisticsPrice,
                        priceValue, vatId, vatRate);
                }
                product.SetStockManagement(stockManaged, minimum, maximum);
                // A warehouse in the file is added to the product's list and never replaces the
                // existing ones.
                if (warehouse is not null && !product.WarehouseIds.Contains(warehouse.Id))
                {
                    product.ReplaceWarehouses([.. product.WarehouseIds, warehouse.Id]);
                    row.Messages.Add("Entrepôt " + warehouse.Code + " affecté à l'article.");
                }
            }
            catch (DomainException ex)
            {
                errors.Add(ex.Message);
                return;
            }

            row.Action = ProductImportAction.Update;
            row.Existing = product;
            row.Designation = product.Designation;
            // Quantities of existing products are not changed by the import.
            if (line.Stock is not null)
                row.Messages.Add("Stock ignoré : l'article existe déjà, modifiez son stock par un mouvement ou un inventaire.");
        }

        /// <summary>Type d'article : « Standard » ou « Personnalisé » (= client). Vide : inchangé (défaut à la création : standard).</summary>
        private static ProductCategory? ParseCategory(string? text, List<string> errors)
        {
            // Matching is by prefix after normalisation, so "Personnalisé", "perso" and
            // "Spécifique client" all give Customized. An empty cell returns null.
            var normalized = Normalize(text);
            if (normalized.Length == 0) return null;
            if (normalized.StartsWith("standard")) return ProductCategory.Standard;
            if (normalized.StartsWith("perso") || normalized.StartsWith("sur mesure") || normalized.StartsWith("specifique"))
                return ProductCategory.Customized;
            errors.Add("Type « " + text!.Trim() + " » inconnu : indiquez Standard ou Personnalisé.");
            return null;
        }

        /// <summary>Oui / vrai / 1 → vrai ; Non / faux / 0 → faux. Vide : inchangé (défaut à la création : oui).</summary>
        private static bool? ParseYesNo(string? text, List<string> errors)
        {
            // Normalize lowercases and strips accents, so "OUI" and " Oui " both give true.
            switch (Normalize(text))
            {
                case "":
                    return null;
                case "oui" or "yes" or "vrai" or "true" or "1" or "o" or "x" or "y":
                    return true;
                case "non" or "faux" or "no" or "false" or "0" or "n":
                    return false;
                default:
                    errors.Add("Gestion de stock « " + text!.Trim() + " » invalide : indiquez Oui ou Non.");
                    return null;
            }
        }

        private Guid? FindCustomer(string? text, List<string> errors)
        {
            var name = Clean(text);
            if (name is null) return null;
            var key = Normalize(name);
            // An exact normalised code match wins. Only when no code matches is the name tried,
            // and it must then identify exactly one customer.
            var byCode = _snapshot.Customers.Where(c => Normalize(c.Code) == key).ToList();
            var matches = byCode.Count > 0 ? byCode : _snapshot.Customers.Where(c => Normalize(c.Name) == key).ToList();
            if (matches.Count == 1) return matches[0].Id;
            errors.Add(matches.Count == 0
                ? "Client « " + name + " » introuvable (indiquez son code ou son nom)."
                : "Plusieurs clients s'appellent « " + name + " » : indiquez son code.");
            return null;
        }

        private Warehouse? FindWarehouse(string? text, List<string> errors)
        {
            var label = Clean(text);
            if (label is null) return null;
            var key = Normalize(label);
            // The first warehouse whose normalised code matches is taken, otherwise the first
            // whose name matches.
            var found = _snapshot.Warehouses.FirstOrDefault(w => Normalize(w.Code) == key)
                        ?? _snapshot.Warehouses.FirstOrDefault(w => Normalize(w.Name) == key);
            if (found is null)
                errors.Add("Entrepôt « " + label + " » introuvable dans ce dossier.");
            return found;
        }

        private (Guid Id, decimal Rate)? FindVat(decimal? rate, List<string> errors)
        {
            if (rate is not { } value)
                return null;
            // Example: 0.2 finds no rate of 0.2, is strictly between 0 and 1, and so is tried as
            // 20. The values 0 and 1 are never treated as coefficients.
            var match = _vatRates.FirstOrDefault(v => v.Rate == value)
                        // Tolère un taux saisi sous forme de coefficient (0,20) plutôt que de pourcentage (20).
                        ?? (value is > 0 and < 1 ? _vatRates.FirstOrDefault(v => v.Rate == value * 100) : null);
            if (match is null)
            {
                errors.Add("Aucun taux de TVA de " + Format(value) + " % dans le paramétrage.");
                return null;
            }
            return (match.Id, match.Rate!.Value);
        }

        /// <summary>
        /// Only the stored side is trimmed, because the file value passed in has already been
        /// cleaned.
        /// </summary>
        private static bool Same(string? stored, string value) =>
            string.Equals(stored?.Trim(), value, StringComparison.OrdinalIgnoreCase);
    }
}
