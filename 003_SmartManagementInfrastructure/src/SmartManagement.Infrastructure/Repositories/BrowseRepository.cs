/*
 * Serves paged, filtered and sorted read-only lists of products, third parties and commercial
 * documents. Each list method builds an untracked query, adds its hard filters and one Where per
 * search word, and maps the requested column name to an optional sort expression. It then counts
 * the filtered set, fetches one page through Sorted and clamps the reported page with PageNumber.
 * Products and thirds look up related labels afterwards with one dictionary query over the page's
 * distinct ids, while documents project their labels inside the page query and fetch only source
 * numbers separately.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// Requetes de consultation : listes paginees multi-criteres et jointure des libelles de reference.
/// Calculs (TVA, retenue) fondes sur les totaux figes des lignes, jamais recalcules.
/// </summary>
public sealed class BrowseRepository : IBrowseRepository
{
    private readonly SmartManagementDbContext context;
    private readonly ICompanyScopeProvider companyScope;

    public BrowseRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        this.context = context;
        this.companyScope = companyScope;
    }

    public async Task<PagedResult<Product>> GetProductsAsync(PageRequest page, ProductStatus? status, CancellationToken cancellationToken = default)
    {
        // Price tiers and warehouses are loaded eagerly so they are present when rows are mapped
        // to domain products in memory; AsNoTracking leaves the results detached from the context.
        IQueryable<ProductEntity> products = context.Set<ProductEntity>().AsNoTracking().Include(product => product.PriceTiers).Include(product => product.Warehouses);
        if (status.HasValue)
        {
            // Status is stored as an int column, so the enum value is copied and cast before
            // comparing.
            var filter = status.Value;
            products = products.Where(product => product.Status == (int)filter);
        }

        // Each search word adds its own Where, so a product must match every word, each in its
        // code, designation or non-null reference; for words "ab" and "12", a code holding "ab"
        // and a designation holding "12" match.
        foreach (var word in SearchWords.Split(page.Text))
            products = products.Where(product => product.Code.Contains(word) || product.Designation.Contains(word) || (product.Reference != null && product.Reference.Contains(word)));

        // An absent or unknown SortBy yields null, and Sorted then falls back to the default
        // order; FamilyName sorts by a correlated subquery giving the family's description, or its
        // code when the description is null.
        Expression<Func<ProductEntity, object?>>? column = page.SortBy switch
        {
            "Code" => product => product.Code,
            "Reference" => product => product.Reference,
            "Designation" => product => product.Designation,
            "FamilyName" => product => context.Set<ReferenceDataEntity>().Where(family => family.Id == product.FamilyId).Select(family => family.Description ?? family.Code).FirstOrDefault(),
            "BuyingPrice" => product => product.BuyingPrice,
            "WithoutTaxPrice" => product => product.WithoutTaxPrice,
            "Price" => product => product.Price,
            "Stock" => product => product.Stock,
            "Status" => product => product.Status,
            _ => null,
        };
        // Counted before Skip/Take so the total covers every filtered row, not just the page.
        var count = await products.CountAsync(cancellationToken).ConfigureAwait(false);
        // Sorted applies the chosen column in the requested direction, otherwise ordering by Id,
        // which gives Skip/Take a fixed order between page requests.
        var rows = await Sorted(products, page, column, query => query.OrderBy(product => product.Id)).Skip(page.Offset).Take(page.Size).ToListAsync(cancellationToken).ConfigureAwait(false);

        // Libelles de famille resolus en UNE requete des identifiants distincts (pas de N+1)
        var familyIds = rows.Where(product => product.FamilyId.HasValue).Select(product => product.FamilyId!.Value).Distinct().ToArray();
        // Keys are family ids and values the description or code; an empty page gives an empty id
        // array and so an empty dictionary, returned as RelatedNames.
        var families = await context.Set<ReferenceDataEntity>().AsNoTracking()
            .Where(family => familyIds.Contains(family.Id)).ToDictionaryAsync(family => family.Id, family => family.Description ?? family.Code, cancellationToken).ConfigureAwait(false);

        var items = rows.Select(product => EntityMappers.ToDomain(product)).ToList();
        // The reported page number is clamped by PageNumber, so it can differ from the requested
        // one.
        return new PagedResult<Product>(items, count, PageNumber(page, count), page.Size, RelatedNames: families);
    }

    public async Task<PagedResult<Third>> GetThirdsAsync(PageRequest page, ThirdType type, CancellationToken cancellationToken = default)
    {
        // Unlike product status, the third type is always applied as a filter.
        var thirds = context.Set<ThirdEntity>().AsNoTracking().Include(third => third.Addresses).Where(third => third.Type == (int)type);
        foreach (var word in SearchWords.Split(page.Text))
            thirds = thirds.Where(third => third.Code.Contains(word) || third.Name.Contains(word));

        // City sorts by the first address after ranking billing first, head office second and any
        // other type last, so a third with no address sorts as null; Phone falls back to Mobile
        // when Phone is null or empty.
        Expression<Func<ThirdEntity, object?>>? column = page.SortBy switch
        {
            "Code" => third => third.Code,
            "Name" => third => third.Name,
            "ParentName" => third => context.Set<ThirdEntity>().Where(parent => parent.Id == third.ParentId).Select(parent => parent.Name).FirstOrDefault(),
            "City" => third => third.Addresses.OrderBy(address => address.Type == (int)AddressType.Billing ? 0 : address.Type == (int)AddressType.HeadOffice ? 1 : 2).Select(address => address.City).FirstOrDefault(),
            "Phone" => third => string.IsNullOrEmpty(third.Phone) ? third.Mobile : third.Phone,
            "Email" => third => third.Email,
            "Ice" => third => third.Ice,
            "IsActive" => third => third.IsActive,
            _ => null,
        };
        var count = await thirds.CountAsync(cancellationToken).ConfigureAwait(false);
        var rows = await Sorted(thirds, page, column, query => query.OrderBy(third => third.Id)).Skip(page.Offset).Take(page.Size).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Same single-lookup pattern as family labels: parent names for the page's distinct parent
        // ids, keyed by id.
        var parentIds = rows.Where(third => third.ParentId.HasValue).Select(third => third.ParentId!.Value).Distinct().ToArray();
        var names = await context.Set<ThirdEntity>().AsNoTracking()
            .Where(third => parentIds.Contains(third.Id)).ToDictionaryAsync(third => third.Id, third => third.Name, cancellationToken).ConfigureAwait(false);
        var items = rows.Select(third => EntityMappers.ToDomain(third)).ToList();
        return new PagedResult<Third>(items, count, PageNumber(page, count), page.Size, RelatedNames: names);
    }

    /// <summary>
    /// Liste avec filtres durs : type, statut et exercice (facture). La rubrique est resolue en join
    /// et les totaux sont projetes jusqu'au resultat, soit une seule requete pour toute la page.
    /// </summary>
    public async Task<PagedResult<CommercialDocumentSummaryDto>> GetDocumentsAsync(PageRequest page, ThirdType side, DocumentType? type, DocumentStatus? status, Guid? exerciceId, CancellationToken cancellationToken = default)
    {
        // Totaux projetes jusqu'au resultat (pas d'agregat imbrique non traduisible) : TVA et retenue
        // figees a l'echeancier. Montant retenu = net - TVA * retenue.
        var documents = context.Set<CommercialDocumentEntity>().AsNoTracking();

        // Liste de documents types : inclut evite sur une unique colonne int indexee.
        if (type.HasValue)
        {
            // An explicit type takes precedence over side; with no type and a side other than
            // customer or supplier, documents of every type are kept.
            documents = documents.Where(document => document.DocumentType == (int)type.Value);
        }
        else if (side == ThirdType.Customer)
        {
            // Turned into an int array so Contains compares directly against the stored int
            // column.
            var types = DocumentTypeRules.OfSide(ThirdType.Customer).Select(documentType => (int)documentType).ToArray();
            documents = documents.Where(document => types.Contains(document.DocumentType));
        }
        else if (side == ThirdType.Supplier)
        {
            var types = DocumentTypeRules.OfSide(ThirdType.Supplier).Select(documentType => (int)documentType).ToArray();
            documents = documents.Where(document => types.Contains(document.DocumentType));
        }

        // The pattern binds the non-null status to a local used in the expression.
        if (status is { } documentStatus)
        {
            documents = documents.Where(document => document.Status == (int)documentStatus);
        }

        // Filtre dur par exercice : uniquement les factures du ou des exercices choisis
        // (par defaut l'exercice comptable courant ; bascule via Exercice N/N-1 cote interface)
        if (exerciceId.HasValue)
        {
            // Left as an unexecuted query so Any becomes a correlated subquery: a document passes
            // when its date lies within the exercice's start and end dates, both inclusive. An id
            // matching no exercice filters out every document.
            var allowedExercices = context.Set<ExerciceEntity>().Where(exercice => exercice.Id == exerciceId.Value);
            documents = documents.Where(document => allowedExercices.Any(exercice => document.Date >= exercice.StartDate && document.Date <= exercice.EndDate));
        }

        foreach (var word in SearchWords.Split(page.Text))
            documents = documents.Where(document => document.Number.Contains(word) || (document.Reference != null && document.Reference.Contains(word)));

        // ExerciceLabel takes the latest-starting exercice containing the date when several do.
        // NetToPay sorts on the unrounded value, e.g. total 1200, VAT 200, rate 75 gives 1200 -
        // 150 = 1050.
        Expression<Func<CommercialDocumentEntity, object?>>? column = page.SortBy switch
        {
            "Type" => document => document.DocumentType,
            "Number" => document => document.Number,
            "Date" => document => document.Date,
            "ThirdName" => document => context.Set<ThirdEntity>().Where(third => third.Id == document.ThirdId).Select(third => third.Name).FirstOrDefault(),
            "Reference" => document => document.Reference,
            "ParentNumber" => document => context.Set<CommercialDocumentEntity>().Where(parent => parent.Id == document.ParentId).Select(parent => parent.Number).FirstOrDefault(),
            "ExerciceLabel" => document => context.Set<ExerciceEntity>().Where(exercice => document.Date >= exercice.StartDate && document.Date <= exercice.EndDate).OrderByDescending(exercice => exercice.StartDate).Select(exercice => exercice.Label).FirstOrDefault(),
            "WithoutTaxAmount" => document => document.WithoutTaxAmount,
            "TotalAmount" => document => document.TotalAmount,
            "NetToPay" => document => document.TotalAmount - document.VatAmount * document.RetentionRate / 100m,
            "Status" => document => document.Status,
            _ => null,
        };
        // Counted on the filtered query before ordering and paging, so the total ignores the page
        // window.
        var count = await documents.CountAsync(cancellationToken).ConfigureAwait(false);
        // Default order is newest date first; third name, parent number and exercice id and label
        // are correlated subqueries in the same projection, so the whole page comes back in one
        // query.
        var source = await Sorted(documents, page, column, query => query.OrderByDescending(document => document.Date)).Skip(page.Offset).Take(page.Size)
            .Select(document => new
            {
                document.Id,
                document.DocumentType,
                document.Status,
                document.Number,
                document.Reference,
                document.Date,
                document.ThirdId,
                ThirdName = context.Set<ThirdEntity>().Where(third => third.Id == document.ThirdId).Select(third => third.Name).FirstOrDefault(),
                ParentNumber = context.Set<CommercialDocumentEntity>().Where(parent => parent.Id == document.ParentId).Select(parent => parent.Number).FirstOrDefault(),
                document.WithoutTaxAmount,
                document.VatAmount,
                document.TotalAmount,
                document.RetentionRate,
                document.CreatedAt,
                ExerciceId = context.Set<ExerciceEntity>().Where(exercice => document.Date >= exercice.StartDate && document.Date <= exercice.EndDate).OrderByDescending(exercice => exercice.StartDate).Select(exercice => exercice.Id).FirstOrDefault(),
                ExerciceLabel = context.Set<ExerciceEntity>().Where(exercice => document.Date >= exercice.StartDate && document.Date <= exercice.EndDate).OrderByDescending(exercice => exercice.StartDate).Select(exercice => exercice.Label).FirstOrDefault(),
                document.SourceIds
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Source ids from every row on the page are merged and deduplicated so their numbers come
        // from a single query.
        var sourceIds = source.SelectMany(row => row.SourceIds).Distinct().ToArray();
        var sourceNumbers = await context.Set<CommercialDocumentEntity>().AsNoTracking().Where(document => sourceIds.Contains(document.Id)).ToDictionaryAsync(document => document.Id, document => document.Number, cancellationToken).ConfigureAwait(false);
        // With source ids, the origin label is their numbers joined by ", " in stored order;
        // otherwise it is the parent number, which may be null. Net to pay subtracts VAT times
        // rate over 100, rounded to two decimals with halves away from zero: VAT 33.33 at 25%
        // gives 8.3325, rounded to 8.33, so a total of 233.33 yields 225.00. Dates are reduced to
        // DateOnly.
        var items = source.Select(row => new CommercialDocumentSummaryDto(row.Id, (DocumentType)row.DocumentType, (DocumentStatus)row.Status, row.Number, row.Reference, DateOnly.FromDateTime(row.Date), row.ThirdId, row.ThirdName, row.SourceIds.Length > 0 ? string.Join(", ", row.SourceIds.Select(id => sourceNumbers[id])) : row.ParentNumber, row.WithoutTaxAmount, row.VatAmount, row.TotalAmount, row.TotalAmount - Math.Round(row.VatAmount * row.RetentionRate / 100m, 2, MidpointRounding.AwayFromZero), row.CreatedAt, row.ExerciceId, row.ExerciceLabel)).ToList();
        // Documents carry their labels on each DTO, so no RelatedNames dictionary is passed.
        return new PagedResult<CommercialDocumentSummaryDto>(items, count, PageNumber(page, count), page.Size);
    }

    /// <summary>Tri de la colonne demandee par la liste (<see cref="PageRequest.SortBy"/>), sinon l'ordre par defaut.</summary>
    private static IOrderedQueryable<T> Sorted<T>(IQueryable<T> query, PageRequest page, Expression<Func<T, object?>>? column, Func<IQueryable<T>, IOrderedQueryable<T>> byDefault)
        => column is null ? byDefault(query) : page.Descending ? query.OrderByDescending(column) : query.OrderBy(column);

    /// <summary>
    /// Caps the requested page at the last page, with at least one page even when count is 0; for
    /// 45 rows at size 20 there are 3 pages, so a request for page 5 reports 3, and a requested
    /// number below 1 is returned unchanged.
    /// </summary>
    private static int PageNumber(PageRequest page, int count) => Math.Min(page.Number, Math.Max(1, (int)Math.Ceiling(count / (double)page.Size)));

}
