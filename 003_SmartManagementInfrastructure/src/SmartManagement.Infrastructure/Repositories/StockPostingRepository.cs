using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

// Mettre à jour le stock : un mouvement effectué à la main, ou l'effet en stock d'une pièce.
// Dans les deux cas, le mouvement et le solde bougent dans la même transaction. Le CMUP est
// celui recalculé maintenant, par l'entité : il n'est jamais retapé.
public sealed class StockPostingRepository : IStockPostingRepository
{
    private SmartManagementDbContext dbContext;
    private ICompanyScopeProvider companyScope;

    public StockPostingRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        dbContext = context;
        this.companyScope = companyScope;
    }

    /// <summary>
    /// Posts a hand-entered movement; the balance change and the movement row are saved by one
    /// SaveChanges.
    /// </summary>
    public async Task<StockMovementDto> PostAsync(CreateStockMovementCommand command, CancellationToken cancellationToken = default)
    {
        // Movements tied to a document are created only by SaveDocumentAsync, from the document's
        // lines.
        if (command.SourceDocumentId is not null)
        {
            throw new DomainException("Les mouvements de pièce sont créés par sa validation.");
        }

        // Adjustments are refused here. They come only from RegularizeAsync, which derives the
        // quantity from a count.
        if (command.Type is not (StockMovementType.In or StockMovementType.Out or StockMovementType.Transfer))
        {
            throw new DomainException("Choisissez une entrée, une sortie ou un transfert interne.");
        }

        // Serializable, so the balances read to compute the new quantity and CMUP cannot be
        // changed by a concurrent posting before commit. Non-relational providers get no
        // transaction, and SaveChanges alone applies the changes.
        IDbContextTransaction? transaction = dbContext.Database.IsRelational() ? await dbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false) : null;
        try
        {
            // The command date loses its time part. No document and no reversed movement are
            // passed.
            StockMovement movement = await StageAsync(command.Type, command.ProductId, command.WarehouseId, command.CounterpartyWarehouseId, command.Quantity, command.UnitCost, DateOnly.FromDateTime(command.Date), null, command.Reference, command.Reason, null, cancellationToken).ConfigureAwait(false);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            return StockMovementDto.FromEntity(movement);
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back. Any exception above
            // therefore leaves balances and movements untouched.
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    // Les pièces qui font bouger le stock, selon l'action ; les deux cas passent en série.
    // - Valider : les mouvements de la pièce sont créés d'après ses lignes, dans l'entrepôt par
    //   défaut de chaque article géré en stock. Une facture tirée d'une pièce qui a déjà bougé
    //   le stock de l'article ne le bouge pas une seconde fois.
    // - Revenir en arrière : les mouvements encore en vigueur de la pièce sont contrepassés.
    //   Contrepasser laisse l'original en place et ajoute, dans le sens opposé, le même effet.
    public async Task SaveDocumentAsync(CommercialDocument document, DocumentAction action, CancellationToken cancellationToken = default)
    {
        // The document, its movements and the balances commit or roll back together.
        IDbContextTransaction? transaction = dbContext.Database.IsRelational() ? await dbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false) : null;
        try
        {
            // Live movements only: originals, not reversals, that no reversal points to yet. A
            // document reversed once can therefore be validated again and posted afresh.
            List<StockMovementEntity> existing = await dbContext.StockMovements.AsNoTracking().Where(m => m.CompanyId == companyScope.CurrentCompanyId && m.SourceDocumentId == document.Id && m.ReversesMovementId == null && !dbContext.StockMovements.Any(r => r.ReversesMovementId == m.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Validate posts only when the document has no live movement, so validating twice does
            // not move stock twice. Back to draft or cancel with no live movement leaves stock
            // unchanged.
            if (action == DocumentAction.BackToDraft || action == DocumentAction.Cancel)
            {
                foreach (StockMovementEntity reversed in existing)
                {
                    // In becomes Out and anything else becomes In. Quantity, warehouse and unit
                    // cost are kept, and the date is today. The link to the original drops it from
                    // the live set.
                    await StageAsync((StockMovementType)reversed.Type == StockMovementType.In ? StockMovementType.Out : StockMovementType.In, reversed.ProductId, reversed.WarehouseId, null, reversed.Quantity, reversed.UnitCost, DateOnly.FromDateTime(DateTime.Today), document.Id, document.Number, $"Contrepassation de la pièce {document.Number}", reversed.Id, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (action == DocumentAction.Validate && existing.Count == 0)
            {
                // Un avoir ne bouge le stock que s'il reprend la marchandise : celui d'un client
                // la fait entrer, celui d'un fournisseur la fait sortir.
                StockMovementType? vers = document.Type switch
                {
                    DocumentType.SupplierInvoice => StockMovementType.In,
                    DocumentType.CustomerInvoice => StockMovementType.Out,
                    DocumentType.CustomerCreditNote when document.ReturnsStock => StockMovementType.In,
                    DocumentType.SupplierCreditNote when document.ReturnsStock => StockMovementType.Out,
                    _ => null
                };
                if (vers is not null)
                {
                    // Caches the ancestor lookup per origin and product. Several lines for the
                    // same article from the same origin then walk the chain once.
                    Dictionary<(Guid, Guid), bool> comptees = [];
                    foreach (CommercialDocumentLine ligne in document.Lines)
                    {
                        // Only invoices check an origin: the line's own source document wins, else
                        // the document's parent. A line with neither is always posted.
                        if (DocumentTypeRules.IsInvoice(document.Type) && (ligne.SourceDocumentId ?? document.ParentId) is { } idOrigine)
                        {
                            (Guid, Guid) cle = (idOrigine, ligne.ProductId);
                            if (!comptees.TryGetValue(cle, out bool dejaComptee))
                            {
                                dejaComptee = await HasPostedAncestorAsync(idOrigine, ligne.ProductId, cancellationToken).ConfigureAwait(false);
                                comptees.Add(cle, dejaComptee);
                            }
                            // The origin or one of its ancestors already moved this article's
                            // stock, so this invoice line moves nothing.
                            if (dejaComptee)
                            {
                                continue;
                            }
                        }
                        ProductEntity produit = await LoadProductAsync(ligne.ProductId, cancellationToken).ConfigureAwait(false);

                        // Les articles hors stock ne font pas de mouvement : une prestation ne
                        // sort rien, et la pièce reste valable.
                        if (!produit.HasStockManagement)
                        {
                            continue;
                        }
                        // A stock-managed article with no default warehouse fails the whole
                        // validation, and the transaction rolls back.
                        Guid entrepotPrincipal = produit.DefaultWarehouseId ?? throw new DomainException($"L'article {produit.Code} n'a pas d'entrepôt par défaut.");
                        if (!produit.Warehouses.Any(w => w.WarehouseId == entrepotPrincipal))
                        {
                            throw new DomainException($"L'entrepôt par défaut n'est pas affecté à l'article {produit.Code}.");
                        }

                        // Customer credit note: the line cost price if positive, else the article
                        // CMUP. Supplier invoice: the net price after the line discount, then the
                        // document discount. For example, 100 at 10 % then 5 % gives 100 × 0.9 ×
                        // 0.95 = 85.5. Exits: the article CMUP.
                        decimal prix = document.Type == DocumentType.CustomerCreditNote
                            ? (ligne.CostPrice > 0 ? ligne.CostPrice : produit.Cmup)
                            : vers == StockMovementType.In
                                ? ligne.UnitPrice * (1 - ligne.DiscountRate / 100) * (1 - document.Discount / 100)
                                : produit.Cmup;
                        // Dated by the document, unlike reversals, which are dated today.
                        await StageAsync(vers.Value, produit.Id, entrepotPrincipal, null, ligne.Quantity, prix, document.Date, document.Id, document.Number, $"Mouvement généré par la pièce {document.Number}", null, cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            // Tracked in this context, so the document's state is saved by the same SaveChanges as
            // its movements.
            await DocumentPersistence.TrackAsync(dbContext, document, cancellationToken).ConfigureAwait(false);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    // Dit si la pièce d'origine, ou une de ses propres origines en remontant les parents, a
    // déjà bougé le stock de l'article par un mouvement qui n'a pas été contrepassé.
    private async Task<bool> HasPostedAncestorAsync(Guid originId, Guid productId, CancellationToken cancellationToken)
    {
        Guid? id = originId;
        HashSet<Guid> visited = [];
        // visited stops the walk if the parent chain loops back on itself.
        while (id is { } current && visited.Add(current))
        {
            // A missing ancestor, or one from another company, raises instead of ending the walk.
            CommercialDocumentEntity? parent = await dbContext.CommercialDocuments.AsNoTracking().FirstOrDefaultAsync(d => d.Id == current && d.CompanyId == companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false) ?? throw new DomainException("La pièce d'origine n'existe pas dans ce dossier.");
            // Only live movements count. If the ancestor's movements were reversed, the invoice
            // posts its own.
            bool posted = await dbContext.StockMovements.AnyAsync(m => m.SourceDocumentId == current && m.ProductId == productId && m.CompanyId == companyScope.CurrentCompanyId && m.ReversesMovementId == null && !dbContext.StockMovements.Any(r => r.ReversesMovementId == m.Id), cancellationToken).ConfigureAwait(false);
            if (posted)
            {
                return true;
            }
            id = parent.ParentId;
        }
        return false;
    }

    /// <summary>
    /// Includes Warehouses because callers check assignments. Raises if the article is not in this
    /// company.
    /// </summary>
    private async Task<ProductEntity> LoadProductAsync(Guid id, CancellationToken cancellationToken) => await dbContext.Products.Include(p => p.Warehouses).FirstOrDefaultAsync(p => p.Id == id && p.CompanyId == companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false) ?? throw new DomainException("L'article n'existe pas dans ce dossier.");

    // Prépare un mouvement et les soldes qu'il touche. Un transfert relie le solde de
    // l'entrepôt de départ à celui d'arrivée, et affecte l'article à ce dernier au besoin.
    private async Task<StockMovement> StageAsync(StockMovementType type, Guid productId, Guid warehouseId, Guid? destinationId, decimal quantity, decimal unitCost, DateOnly date, Guid? documentId, string reference, string reason, Guid? reversesId, CancellationToken cancellationToken)
    {
        Guid companyId = companyScope.CurrentCompanyId;
        // Both warehouses must belong to the current company.
        if (!await dbContext.Warehouses.AnyAsync(x => x.Id == warehouseId && x.CompanyId == companyId, cancellationToken).ConfigureAwait(false))
        {
            throw new DomainException("L'entrepôt n'existe pas dans ce dossier.");
        }
        if (destinationId is Guid destination && !await dbContext.Warehouses.AnyAsync(x => x.Id == destination && x.CompanyId == companyId, cancellationToken).ConfigureAwait(false))
        {
            throw new DomainException("L'entrepôt n'existe pas dans ce dossier.");
        }

        ProductEntity product = await LoadProductAsync(productId, cancellationToken).ConfigureAwait(false);

        // && binds before ||. A transfer without a destination fails, and so does any movement
        // whose destination equals its source, whatever its type.
        if (type == StockMovementType.Transfer && destinationId is null || destinationId == warehouseId)
        {
            throw new DomainException("Un transfert demande un entrepôt de départ et un entrepôt d'arrivée différents.");
        }
        // SaveDocumentAsync skips non-stock articles before calling; PostAsync lets this raise.
        if (!product.HasStockManagement)
        {
            throw new DomainException($"{product.Code} : l'article ne gère pas de stock.");
        }
        // Les soldes déjà suivis comptent aussi : une pièce peut toucher deux fois le même article.
        await dbContext.InventoryBalances.Where(b => b.CompanyId == companyId && b.ProductId == productId).LoadAsync(cancellationToken).ConfigureAwait(false);
        // Local also returns balances added by an earlier call in this unit of work and not yet
        // saved, which a database query would miss.
        List<InventoryBalanceEntity> balances = dbContext.InventoryBalances.Local.Where(b => b.CompanyId == companyId && b.ProductId == productId).ToList();

        InventoryBalanceEntity Balance(Guid id)
        {
            // SingleOrDefault raises if two balances exist for one warehouse.
            InventoryBalanceEntity? existing = balances.SingleOrDefault(b => b.WarehouseId == id);
            if (existing is not null)
            {
                return existing;
            }
            // Added to the list as well, so the next lookup for this warehouse finds it.
            InventoryBalanceEntity balanceEntity = new InventoryBalance(product.CompanyId, product.Id, id).ToEntity();
            dbContext.InventoryBalances.Add(balanceEntity);
            balances.Add(balanceEntity);
            return balanceEntity;
        }

        // Le solde bouge par l'entité, qui recalcule le CMUP d'une entrée.
        void Move(InventoryBalanceEntity entity, Action<InventoryBalance> change)
        {
            // Values are copied onto the tracked entity rather than replacing it. The instances
            // held in balances stay the ones EF saves.
            InventoryBalance balance = entity.ToDomain();
            change(balance);
            dbContext.Entry(entity).CurrentValues.SetValues(balance.ToEntity());
        }

        string motifParDefaut = documentId is null
            ? "Mouvement de pièce inscrit manuellement"
            : $"Mouvement généré par la pièce {reference}";
        decimal coutMouvement = unitCost;
        if (type == StockMovementType.Transfer)
        {
            // The check above already guarantees a destination; this only unwraps it.
            Guid arrivee = destinationId ?? throw new DomainException("Choisissez l'entrepôt d'arrivée.");
            // The arrival warehouse is assigned to the article when it is not yet.
            if (product.Warehouses.All(w => w.WarehouseId != arrivee))
            {
                dbContext.ProductWarehouses.Add(new ProductWarehouseEntity
                {
                    ProductId = product.Id,
                    WarehouseId = arrivee
                });
            }
            InventoryBalanceEntity depart = Balance(warehouseId);
            // Read before Issue. The arrival receives at the departure CMUP, and the movement is
            // valued at it; unitCost is ignored. For example, 4 units leaving a balance at 12.5
            // enter the arrival at 12.5.
            decimal cmupDepart = depart.AverageCost;
            coutMouvement = cmupDepart;
            Move(depart, b => b.Issue(quantity));
            Move(Balance(arrivee), b => b.Receive(quantity, cmupDepart));
        }
        else
        {
            InventoryBalanceEntity solde = Balance(warehouseId);
            // Manual exits are valued at the balance CMUP. Document exits keep the cost passed in.
            if (type == StockMovementType.Out && documentId is null)
            {
                coutMouvement = solde.AverageCost;
            }
            Move(solde, type == StockMovementType.In ? b => b.Receive(quantity, unitCost) : b => b.Issue(quantity));
        }
        // Runs after the moves, so the article summary includes this movement.
        RefreshProductStock(product, balances);

        // A blank reason falls back to the default above.
        StockMovement movement = new(companyId, date, type, productId, warehouseId, quantity, coutMouvement, documentId, string.IsNullOrWhiteSpace(reason) ? motifParDefaut : reason, destinationId, reference, reversesId);
        dbContext.StockMovements.Add(movement.ToEntity());
        return movement;
    }

    // Recalcule la synthèse de l'article à partir de ses soldes : le stock total et le CMUP
    // pondéré par les quantités de chaque entrepôt.
    private void RefreshProductStock(ProductEntity product, IReadOnlyCollection<InventoryBalanceEntity> balances)
    {
        // Example: 10 units at 12 and 30 at 16 give stock 40 and CMUP (120 + 480) / 40 = 15. A
        // zero total gives CMUP 0 instead of a division by zero. Four decimals match the decimal
        // scale of the model.
        product.Stock = balances.Sum(b => b.OnHandQuantity);
        product.Cmup = product.Stock == 0 ? 0 : Math.Round(balances.Sum(b => b.OnHandQuantity * b.AverageCost) / product.Stock, 4, MidpointRounding.AwayFromZero);
        product.UpdatedAt = DateTime.UtcNow;
        product.UpdatedBy = companyScope.CurrentUserId;
    }

    // La feuille d'inventaire de l'entrepôt donné : les articles gérés en stock qui y sont
    // affectés, leur famille et leur stock actuel — à zéro s'il n'y a pas encore de solde.
    public async Task<InventorySheetDto> GetInventorySheetAsync(Guid warehouseId, CancellationToken cancellationToken = default)
    {
        Guid companyId = companyScope.CurrentCompanyId;
        WarehouseEntity warehouse = await dbContext.Warehouses.FirstOrDefaultAsync(w => w.Id == warehouseId && w.CompanyId == companyId, cancellationToken).ConfigureAwait(false) ?? throw new DomainException("L'entrepôt n'existe pas dans ce dossier.");
        // Only stock-managed articles assigned to the warehouse appear. The family falls back to
        // its code when it has no description, and a missing balance reads as 0.
        List<InventorySheetLineDto> lines = await dbContext.Products
            .AsNoTracking()
            .Where(p => p.CompanyId == companyId && p.HasStockManagement
                && p.Warehouses.Any(w => w.WarehouseId == warehouseId))
            .Select(p => new
            {
                p.Id,
                p.Code,
                p.Designation,
                Family = dbContext.ReferenceDatas.Where(r => r.Id == p.FamilyId).Select(r => r.Description ?? r.Code).FirstOrDefault(),
                Stock = dbContext.InventoryBalances
                    .Where(b => b.CompanyId == p.CompanyId && b.ProductId == p.Id
                        && b.WarehouseId == warehouseId)
                    .Select(b => (decimal?)b.OnHandQuantity)
                    .FirstOrDefault() ?? 0m
            })
            .OrderBy(p => p.Designation)
            .Select(p => new InventorySheetLineDto(p.Id, p.Code, p.Designation, p.Family, p.Stock))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Stamped with server local time, whereas UpdatedAt is written in UTC.
        return new(warehouseId, warehouse.Code, warehouse.Name, DateTime.Now, lines);
    }

    // Le comptage ramené au stock, entrepôt par entrepôt. Tout ou rien : un code qui ne
    // désigne pas un article de ce dossier, un article qui ne gère pas son stock ou un solde
    // dupliqué annule l'ensemble ; les deux premiers cas sont listés dans le message. Les
    // articles non comptés ne sont pas touchés : un inventaire partiel est un cas courant.
    public async Task<StockRegularizationDto> RegularizeAsync(RegularizeStockCommand command, CancellationToken cancellationToken = default)
    {
        Guid companyId = companyScope.CurrentCompanyId;
        // Everything below, checks included, runs in one serializable transaction.
        IDbContextTransaction? transaction = dbContext.Database.IsRelational() ? await dbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false) : null;
        try
        {
            if (!await dbContext.Warehouses.AnyAsync(w => w.Id == command.WarehouseId && w.CompanyId == companyId, cancellationToken).ConfigureAwait(false))
            {
                throw new DomainException("L'entrepôt n'existe pas dans ce dossier.");
            }
            // Codes are trimmed and deduplicated, ignoring case, before the lookup.
            List<string> codes = command.Lines.Select(l => l.ProductCode.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<ProductEntity> found = await dbContext.Products.Include(p => p.Warehouses).Where(p => p.CompanyId == companyId && codes.Contains(p.Code)).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Two articles whose codes differ only by case collapse into the first one.
            Dictionary<string, ProductEntity> products = found.GroupBy(p => p.Code, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Every unknown code and non-stock article is reported in one message before anything
            // changes.
            List<string> erreurs = [.. codes.Where(code => !products.ContainsKey(code)).Select(code => $"{code} : article introuvable dans ce dossier."),
                .. products.Values.Where(p => !p.HasStockManagement).Select(p => $"{p.Code} : l'article ne gère pas de stock.")];
            if (erreurs.Count > 0)
            {
                throw new DomainException(string.Join(Environment.NewLine, erreurs));
            }

            List<Guid> productIds = products.Values.Select(p => p.Id).ToList();
            List<InventoryBalanceEntity> balances = await dbContext.InventoryBalances.Where(b => b.CompanyId == companyId && productIds.Contains(b.ProductId)).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Checked up front, so the SingleOrDefault below cannot raise halfway through.
            if (balances.GroupBy(b => (b.ProductId, b.WarehouseId)).Any(g => g.Count() > 1))
            {
                throw new DomainException("Plusieurs soldes existent pour le même article et le même entrepôt.");
            }

            DateOnly date = DateOnly.FromDateTime(command.Date);
            // Default reference: INV- followed by the count date as year, month and day digits.
            string reference = string.IsNullOrWhiteSpace(command.Reference) ? $"INV-{date:yyyyMMdd}" : command.Reference.Trim();
            List<StockMovement> movements = [];
            // Lines are processed as sent. A code counted twice reads, on its second line, the
            // balance left by the first.
            foreach (var ligne in command.Lines)
            {
                ProductEntity product = products[ligne.ProductCode.Trim()];
                InventoryBalanceEntity? balanceEntity = balances.SingleOrDefault(b => b.ProductId == product.Id && b.WarehouseId == command.WarehouseId);
                // A missing balance is built in memory only. It joins the context further down
                // only if the count changes something.
                InventoryBalance balance = balanceEntity?.ToDomain() ?? new InventoryBalance(companyId, product.Id, command.WarehouseId);

                // Le CMUP alimente le calcul de l'entité : c'est lui qui en fait un prix de revient.
                // Un solde neuf n'en a pas encore : la synthèse de l'article est prise à la place,
                // à défaut son prix d'achat.
                decimal actuel = balance.AverageCost;
                // For example, a new balance for an article whose summary CMUP is 0 and buying
                // price is 7.5 is costed at 7.5.
                decimal cout = Math.Round(actuel > 0 ? actuel : product.Cmup > 0 ? product.Cmup : product.BuyingPrice, 4, MidpointRounding.AwayFromZero);
                decimal delta;
                try
                {
                    delta = balance.Regularize(ligne.CountedQuantity, cout);
                }
                catch (DomainException e)
                {
                    // The article code is prefixed so the message names the failing line; the
                    // whole count rolls back.
                    throw new DomainException($"{product.Code} : {e.Message}");
                }
                // Nothing changed: no movement, no new balance and no warehouse assignment.
                if (delta == 0)
                {
                    continue;
                }

                if (balanceEntity is null)
                {
                    balanceEntity = balance.ToEntity();
                    dbContext.InventoryBalances.Add(balanceEntity);
                    balances.Add(balanceEntity);
                }
                else
                {
                    dbContext.Entry(balanceEntity).CurrentValues.SetValues(balance.ToEntity());
                }

                // Un article compté dans un entrepôt qui ne lui est pas affecté y est affecté ;
                // s'il n'a pas d'entrepôt par défaut, celui-ci le devient.
                if (product.Warehouses.All(w => w.WarehouseId != command.WarehouseId))
                {
                    ProductWarehouseEntity affectation = new() { ProductId = product.Id, WarehouseId = command.WarehouseId };
                    product.Warehouses.Add(affectation);
                    // Marked Added explicitly so EF inserts the link row.
                    dbContext.Entry(affectation).State = EntityState.Added;
                }
                if (product.DefaultWarehouseId is null)
                {
                    product.DefaultWarehouseId = command.WarehouseId;
                }

                // Only this article's balances, including one just added.
                RefreshProductStock(product, balances.Where(b => b.ProductId == product.Id).ToList());

                string? obs = ligne.Observation?.Trim();
                // The quantity is the signed delta. A gain is valued at cout, a loss at the
                // balance CMUP before the count.
                StockMovement movement = new(
                    companyId,
                    date,
                    StockMovementType.Adjustment,
                    product.Id,
                    command.WarehouseId,
                    delta,
                    delta > 0 ? cout : actuel,
                    null,
                    string.IsNullOrEmpty(obs) ? "Régularisation suite à inventaire" : obs,
                    null,
                    reference);
                dbContext.StockMovements.Add(movement.ToEntity());
                movements.Add(movement);
            }

            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Counts every line sent, unchanged ones included; only lines with a delta yield a
            // movement.
            return new(command.Lines.Count, movements.Select(StockMovementDto.FromEntity).ToList());
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    // Les mouvements du dossier, filtrés par la période et le type demandés. La pièce d'origine
    // est lue quand il y en a une : un mouvement saisi à la main n'en a pas et reste listé.
    public async Task<IReadOnlyList<StockMovementListItemDto>> ListAsync(GetStockMovementsQuery query, CancellationToken cancellationToken = default)
    {
        Guid companyId = companyScope.CurrentCompanyId;
        // Only the date part of each bound is kept, and the bounds are compared with >= and <=.
        DateTime? debut = query.From?.Date;
        DateTime? fin = query.To?.Date;
        // The enum becomes its int value to match the stored column.
        int? type = (int?)query.Type;
        // Document and arrival warehouse are left joins. Product and warehouse are inner joins, so
        // a movement with no matching product or warehouse row is left out. The last field flags
        // reversals.
        return await (
            from m in dbContext.StockMovements.AsNoTracking()
            where m.CompanyId == companyId
                && (debut == null || m.Date >= debut) && (fin == null || m.Date <= fin) && (type == null || m.Type == type)
            join d in dbContext.CommercialDocuments.Where(d => d.CompanyId == companyId) on m.SourceDocumentId equals (Guid?)d.Id into pieces
            from d in pieces.DefaultIfEmpty()
            join p in dbContext.Products on m.ProductId equals p.Id
            join w in dbContext.Warehouses on m.WarehouseId equals w.Id
            join a in dbContext.Warehouses on m.CounterpartyWarehouseId equals (Guid?)a.Id into arrivees
            from a in arrivees.DefaultIfEmpty()
            select new StockMovementListItemDto(
                m.Id,
                m.Date,
                (StockMovementType)m.Type,
                p.Code,
                p.Designation,
                w.Name,
                a == null ? null : a.Name,
                m.Quantity,
                m.UnitCost,
                m.ValuationAmount,
                m.Reference ?? string.Empty,
                m.Reason,
                m.SourceDocumentId,
                d == null ? null : d.Number,
                m.ReversesMovementId != null))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}
