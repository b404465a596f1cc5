/*
 * Packs one company's database rows into a zip archive and restores such an archive into a target
 * company. On export, LoadCompanyRowsAsync starts from the company row and every row whose
 * CompanyId matches it. It then walks foreign keys to pull in the reference data those rows point
 * to and the rows that depend on them, and each row becomes a JSON-valued CompanyArchiveRow. On
 * import, the manifest is checked and every archived id is mapped to its target id. Reference data
 * is merged with what already exists, Guid values are rewritten, user references are checked, and
 * entities are rebuilt and saved in one transaction. The injected context supplies the model
 * metadata, the queries and the change tracker, and the tracker is cleared around each save so
 * steps don't see each other's tracked entities.
 */
using System.IO.Compression;
using System.Reflection;
using System.Linq.Expressions;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Maintenance;

public sealed class CompanyArchive(SmartManagementDbContext context) : ICompanyArchive
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// The highest migration id in the context's assembly by ordinal string order, or an empty
    /// string if no migration attribute is found; ReadInfo compares archived schema ids against it
    /// the same way.
    /// </summary>
    private static readonly string CurrentSchema = typeof(SmartManagementDbContext).Assembly.GetTypes()
        .Select(type => type.GetCustomAttribute<Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute>()?.Id)
        .OfType<string>()
        .DefaultIfEmpty(string.Empty)
        .Max(StringComparer.Ordinal)!;
    /// <summary>
    /// Three-part assembly version written into the manifest, falling back to "0.0.0" when the
    /// assembly has no version.
    /// </summary>
    private static readonly string AppVersion = typeof(CompanyArchive).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Matched against CLR type names in IsArchiveEntity. Rows of these types are never collected
    /// on export, and CreateEntities refuses them on import; user ids found in other rows are
    /// checked separately by ValidateUserReferencesAsync.
    /// </summary>
    private static readonly HashSet<string> ExcludedEntityNames =
    [
        nameof(UserEntity),
        nameof(UserAccessEntity),
        nameof(UserSessionEntity),
        nameof(RoleEntity),
        nameof(PermissionEntity),
        nameof(AuditEntryEntity)
    ];
    private const string ManifestEntry = "manifest.json";
    private const string DataEntry = "data.json";
    private const string Format = "SmartManagement.Company";
    private const int FormatVersion = 1;
    /// <summary>
    /// Shared message for every structural problem with an archive, so callers cannot tell which
    /// check failed.
    /// </summary>
    private const string InvalidArchive = "Ce fichier n'est pas une sauvegarde de dossier SmartManagement.";

    /// <summary>
    /// Row counts in the info are taken from the loaded entities before conversion, and the
    /// creation time is local time from DateTime.Now.
    /// </summary>
    public async Task<byte[]> ExportAsync(Guid companyId, CancellationToken cancellationToken = default, string? createdBy = null)
    {
        var (company, allRows) = await LoadCompanyRowsAsync(companyId, cancellationToken);
        var rows = allRows.Select(ToArchiveRow).ToList();
        var info = new CompanyBackupInfoDto(
            companyId,
            company.Name,
            company.Code,
            company.IceNumber,
            company.IfNumber,
            DateTime.Now,
            createdBy,
            AppVersion,
            CurrentSchema,
            CountRows<ThirdEntity>(allRows),
            CountRows<ProductEntity>(allRows),
            CountRows<CommercialDocumentEntity>(allRows),
            CountRows<PaymentEntity>(allRows),
            CountRows<ExerciceEntity>(allRows));
        var manifest = new CompanyArchiveManifest(Format, FormatVersion, info);
        var data = new CompanyArchiveData(companyId, rows);
        using var buffer = new MemoryStream();
        // The zip has to be disposed before reading the buffer, because disposing writes the
        // archive's central directory; leaveOpen keeps the MemoryStream usable for ToArray
        // afterwards.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            await WriteEntryAsync(zip, ManifestEntry, manifest, cancellationToken);
            await WriteEntryAsync(zip, DataEntry, data, cancellationToken);
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Global query filters are bypassed throughout, so filtered-out rows belonging to the company
    /// are collected too. Throws a DomainException when the company id is unknown.
    /// </summary>
    private async Task<(CompanyEntity Company, List<object> Rows)> LoadCompanyRowsAsync(
        Guid companyId,
        CancellationToken cancellationToken)
    {
        var company = await context.Companies.IgnoreQueryFilters().AsNoTracking()
                          .FirstOrDefaultAsync(item => item.Id == companyId, cancellationToken)
                      ?? throw new DomainException("Ce dossier est introuvable.");

        // Rows already collected are keyed by RowKey, so each database row is kept once even when
        // several relationships reach it; the queue holds collected rows whose relationships are
        // still to be walked.
        var discovered = new Dictionary<string, object>(StringComparer.Ordinal);
        var queue = new Queue<object>();
        // Ignores objects whose type is not in the model and rows already seen. Reference data
        // rows are kept but never queued, so the walk does not spread from shared reference data
        // into other companies' rows.
        void Add(object row)
        {
            var entityType = context.Model.FindEntityType(row.GetType());
            if (entityType is null || !discovered.TryAdd(RowKey(context.Entry(row), entityType), row))
            {
                return;
            }

            if (entityType != context.Model.FindEntityType(typeof(ReferenceDataEntity)))
            {
                queue.Enqueue(row);
            }
        }

        Add(company);
        // Seed step: every archivable, non-owned entity type with a Guid or Guid? CompanyId
        // property contributes all rows with this company's id.
        foreach (var entityType in context.Model.GetEntityTypes().Where(IsArchiveEntity))
        {
            var companyProperty = entityType.FindProperty("CompanyId");
            if (companyProperty is not null && (companyProperty.ClrType == typeof(Guid) || companyProperty.ClrType == typeof(Guid?)))
            {
                foreach (var row in await QueryRowsByGuidAsync(entityType, companyProperty.Name, new[] { companyId }, cancellationToken))
                {
                    Add(row);
                }
            }
        }

        // Breadth-first walk; it stops once no new rows turn up, because Add only queues rows it
        // has not seen before.
        while (queue.TryDequeue(out var row))
        {
            var referenceType = context.Model.FindEntityType(typeof(ReferenceDataEntity))!;
            var entityType = context.Model.FindEntityType(row.GetType());
            if (entityType is null)
            {
                continue;
            }

            // Outgoing single-column Guid foreign keys that point at reference data pull the
            // referenced reference rows into the archive.
            foreach (var foreignKey in entityType.GetForeignKeys().Where(key =>
                         key.PrincipalEntityType == referenceType &&
                         key.Properties.Count == 1 &&
                         key.PrincipalKey.Properties.Count == 1 &&
                         key.PrincipalKey.Properties[0].ClrType == typeof(Guid)))
            {
                var value = ReadGuid(context.Entry(row), foreignKey.Properties[0]);
                if (value is null)
                {
                    continue;
                }

                foreach (var target in await QueryRowsByGuidAsync(
                             foreignKey.PrincipalEntityType,
                             foreignKey.PrincipalKey.Properties[0].Name,
                             new[] { value.Value },
                             cancellationToken))
                {
                    Add(target);
                }
            }

            // Incoming foreign keys: rows of archivable types whose single-column key points at
            // this row are added and then walked in turn. For example, if type B has a foreign key
            // to A's Guid key, every B row holding this A's key value joins, followed by B's own
            // dependents.
            foreach (var foreignKey in entityType.GetReferencingForeignKeys())
            {
                // Holds the declaring side of the key, that is the dependent type whose rows are
                // queried below.
                var principalType = foreignKey.DeclaringEntityType;
                if (!IsArchiveEntity(principalType) ||
                    foreignKey.PrincipalKey.Properties.Count != 1 ||
                    foreignKey.Properties.Count != 1 ||
                    foreignKey.PrincipalKey.Properties[0].ClrType != typeof(Guid))
                {
                    continue;
                }

                var value = ReadGuid(context.Entry(row), foreignKey.PrincipalKey.Properties[0]);
                if (value is null)
                {
                    continue;
                }

                foreach (var principal in await QueryRowsByGuidAsync(
                             principalType,
                             foreignKey.Properties[0].Name,
                             new[] { value.Value },
                             cancellationToken))
                {
                    Add(principal);
                }
            }
        }

        return (company, discovered.Values.ToList());
    }

    /// <summary>
    /// Bridges from a runtime IEntityType to the generic query method through reflection; an empty
    /// value list returns no rows without touching the database.
    /// </summary>
    private async Task<List<object>> QueryRowsByGuidAsync(
        IEntityType entityType,
        string propertyName,
        IReadOnlyCollection<Guid> values,
        CancellationToken cancellationToken)
    {
        if (values.Count == 0)
        {
            return [];
        }

        return await ((Task<List<object>>)typeof(CompanyArchive)
            .GetMethod(nameof(QueryRowsByGuidCoreAsync), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(entityType.ClrType)
            .Invoke(null, [context, propertyName, values.ToArray(), cancellationToken])!).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds entity =&gt; values.Contains(EF.Property&lt;T&gt;(entity, name)) at run time. For
    /// Guid? properties the test becomes HasValue &amp;&amp; values.Contains(Value), so null
    /// columns never match. Owned navigations are included so they can be serialized, and results
    /// are not tracked.
    /// </summary>
    private static async Task<List<object>> QueryRowsByGuidCoreAsync<TEntity>(
        SmartManagementDbContext context,
        string propertyName,
        Guid[] values,
        CancellationToken cancellationToken)
        where TEntity : class
    {
        var property = context.Model.FindEntityType(typeof(TEntity))!.FindProperty(propertyName)!;
        var parameter = Expression.Parameter(typeof(TEntity), "entity");
        var member = Expression.Call(typeof(EF).GetMethod(nameof(EF.Property))!.MakeGenericMethod(property.ClrType), parameter, Expression.Constant(propertyName));
        Expression guidMember = property.ClrType == typeof(Guid?) ? Expression.Property(member, nameof(Nullable<Guid>.Value)) : member;
        Expression contains = Expression.Call(null, typeof(Enumerable).GetMethods().Single(method => method.Name == nameof(Enumerable.Contains) && method.GetParameters().Length == 2).MakeGenericMethod(typeof(Guid)), Expression.Constant(values), guidMember);
        if (property.ClrType == typeof(Guid?))
        {
            contains = Expression.AndAlso(Expression.Property(member, nameof(Nullable<Guid>.HasValue)), contains);
        }

        var predicate = Expression.Lambda<Func<TEntity, bool>>(contains, parameter);
        var query = context.Set<TEntity>().IgnoreQueryFilters().AsNoTracking();
        foreach (var navigationPath in OwnedNavigationPaths(context.Model.FindEntityType(typeof(TEntity))!))
        {
            query = query.Include(navigationPath);
        }

        return (await query.Where(predicate).ToListAsync(cancellationToken)).Cast<object>().ToList();
    }

    /// <summary>
    /// Yields owned navigation paths depth-first with dotted prefixes: a navigation X whose owned
    /// type owns Y gives "X" and then "X.Y".
    /// </summary>
    private static IEnumerable<string> OwnedNavigationPaths(IEntityType entityType, string prefix = "")
    {
        foreach (var navigation in entityType.GetNavigations().Where(navigation => navigation.TargetEntityType.IsOwned()))
        {
            var path = string.IsNullOrEmpty(prefix) ? navigation.Name : $"{prefix}.{navigation.Name}";
            yield return path;
            foreach (var child in OwnedNavigationPaths(navigation.TargetEntityType, path))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Accepts only a manifest with the expected format name, format version and company info.
    /// Archives whose schema id sorts after this build's CurrentSchema are rejected, while equal or
    /// older ones pass.
    /// </summary>
    public CompanyBackupInfoDto ReadInfo(byte[] content)
    {
        var manifest = ReadEntry<CompanyArchiveManifest>(content, ManifestEntry);
        if (manifest is not { Format: Format, Company: not null } || manifest.FormatVersion != FormatVersion)
        {
            throw new DomainException(InvalidArchive);
        }

        if (string.CompareOrdinal(manifest.Company.SchemaVersion, CurrentSchema) > 0)
        {
            throw new DomainException($"Cette sauvegarde provient d'une version plus récente de SmartManagement ({manifest.Company.AppVersion}). Mettez l'application à jour avant de la restaurer.");
        }

        return manifest.Company;
    }

    /// <summary>
    /// The order matters: ids must be mapped and reference data merged before Guid values are
    /// rewritten, and user references are checked on the rewritten values before any entity is
    /// created.
    /// </summary>
    public async Task ImportAsync(byte[] content, CompanyArchiveTarget target, CancellationToken cancellationToken = default)
    {
        var info = ReadInfo(content);
        var data = ReadEntry<CompanyArchiveData>(content, DataEntry);
        // The data entry must belong to the same company as the manifest, and an empty target id
        // is refused.
        if (data?.Rows is null || data.CompanyId != info.CompanyId || target.CompanyId == Guid.Empty)
        {
            throw new DomainException(InvalidArchive);
        }

        var grouped = data.Rows.GroupBy(row => row.EntityType, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var companyEntityType = context.Model.FindEntityType(typeof(CompanyEntity))!;
        // Exactly one company row is required, and its Id must equal the archive's company id; the
        // Single call further down relies on this.
        if (!grouped.TryGetValue(companyEntityType.Name, out var companyRows) ||
            companyRows.Count != 1 ||
            !companyRows[0].Values.TryGetValue(nameof(CompanyEntity.Id), out var idValue) ||
            !idValue.TryGetGuid(out var archivedCompanyId) ||
            archivedCompanyId != data.CompanyId)
        {
            throw new DomainException(InvalidArchive);
        }

        var referenceType = context.Model.FindEntityType(typeof(ReferenceDataEntity))!;
        // The id map sends the source company id to the target id and gives every other
        // non-reference row its target id.
        var ids = BuildIdMap(data.Rows, data.CompanyId, target.CompanyId, referenceType.Name);
        // Adds entries that send archived reference ids to existing or newly created reference
        // rows, so the remapping below also redirects references to shared reference data.
        var referenceRows = await MergeReferenceDataAsync(
            grouped.GetValueOrDefault(referenceType.Name) ?? [],
            ids,
            cancellationToken);
        // Every archived row is rewritten, including the archived reference rows. Those are not
        // inserted later; the merged copies in referenceRows are inserted instead.
        foreach (var row in data.Rows)
        {
            RemapRow(row, context.Model.FindEntityType(row.EntityType) ?? throw new DomainException(InvalidArchive), ids);
        }

        foreach (var row in referenceRows)
        {
            RemapRow(row, referenceType, ids);
        }

        // The company takes the target's code rather than the archived one.
        companyRows[0].Values[nameof(CompanyEntity.Code)] = JsonSerializer.SerializeToElement(target.Code);
        await ValidateUserReferencesAsync(data.Rows, cancellationToken);
        var entities = CreateEntities(data.Rows);
        var company = entities.Single(item => item.Entity == companyEntityType).Row;

        // Drops whatever the tracker holds from the reads above, so the saves below only write the
        // entities added here.
        context.ChangeTracker.Clear();
        // Providers that are not relational get no transaction, and then the saves below are not
        // atomic.
        IDbContextTransaction? transaction = context.Database.IsRelational() ? await context.Database.BeginTransactionAsync(cancellationToken) : null;
        try
        {
            // When replacing, the target's existing rows are deleted first, except for the company
            // row and the shared reference data.
            if (target.Replace)
            {
                await DeleteCompanyDataAsync(target.CompanyId, cancellationToken);
            }

            // The company and new reference rows are saved on their own before the other rows are
            // added.
            await SaveCompanyAsync(company, target.Replace, referenceRows, referenceType, cancellationToken);
            var deferred = new List<(object Entity, IProperty Property, Guid Value)>();
            // The company row is skipped because it is already saved, and archived reference rows
            // are skipped because the merged copies replace them.
            foreach (var item in entities.Where(item => item.Entity != companyEntityType && item.Entity != referenceType))
            {
                DeferNullableSelfReferences(item, deferred);
                context.Add(item.Row);
            }

            // First save inserts every row with its nullable self-references cleared.
            await context.SaveChangesAsync(cancellationToken);
            // The inserted entities stay tracked after SaveChanges, so restoring the deferred
            // values marks them modified for the second save.
            foreach (var (entity, property, value) in deferred)
            {
                context.Entry(entity).Property(property.Name).CurrentValue = value;
            }

            if (deferred.Count > 0)
            {
                await context.SaveChangesAsync(cancellationToken);
            }

            // Commit happens only after every save succeeded; if an exception escapes first, the
            // transaction is disposed without a commit.
            if (transaction is not null)
            {
                await transaction.CommitAsync(cancellationToken);
            }
        }
        finally
        {
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }

            // Runs whether the import succeeded or failed, leaving the context with nothing
            // tracked.
            context.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Matches by type and case-insensitive code, preferring an existing row with the same id. For
    /// example, archived Id X of type T with code "abc" maps to existing Y of type T with code
    /// "ABC". If nothing matches, the archived id is kept unless an earlier archived row already
    /// claimed it or an existing row holds it, in which case a new Guid is used.
    /// </summary>
    private async Task<List<CompanyArchiveRow>> MergeReferenceDataAsync(
        List<CompanyArchiveRow> archived,
        Dictionary<Guid, Guid> ids,
        CancellationToken cancellationToken)
    {
        var existing = await context.ReferenceDatas.IgnoreQueryFilters().AsNoTracking().ToListAsync(cancellationToken);
        var inserted = new List<CompanyArchiveRow>();
        var referenceType = context.Model.FindEntityType(typeof(ReferenceDataEntity))!;

        foreach (var row in archived)
        {
            var values = DeserializeValues(row, referenceType);
            var archivedId = (Guid)values[nameof(ReferenceDataEntity.Id)]!;
            var code = (string)values[nameof(ReferenceDataEntity.Code)]!;
            var type = (string)values[nameof(ReferenceDataEntity.Type)]!;
            var match = existing.FirstOrDefault(item => item.Id == archivedId && item.Type == type &&
                                                        string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase))
                        ?? existing.FirstOrDefault(item => item.Type == type && string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                ids[archivedId] = match.Id;
                continue;
            }

            var createdId = ids.TryGetValue(archivedId, out var existingId) ? existingId :
                existing.Any(item => item.Id == archivedId) ? Guid.NewGuid() : archivedId;
            ids[archivedId] = createdId;
            values[nameof(ReferenceDataEntity.Id)] = createdId;
            inserted.Add(ToArchiveRow(referenceType, values));
        }

        return inserted;
    }

    /// <summary>
    /// Loads every user id in the database. A user foreign key that names an unknown user is set to
    /// null when nullable and raises an exception otherwise. Each row's values are written back
    /// whether or not anything changed.
    /// </summary>
    private async Task ValidateUserReferencesAsync(List<CompanyArchiveRow> rows, CancellationToken cancellationToken)
    {
        var users = await context.Users.IgnoreQueryFilters().AsNoTracking().Select(user => user.Id).ToHashSetAsync(cancellationToken);
        var userType = context.Model.FindEntityType(typeof(UserEntity))!;
        foreach (var row in rows)
        {
            var entityType = context.Model.FindEntityType(row.EntityType)!;
            var values = DeserializeValues(row, entityType);
            foreach (var foreignKey in entityType.GetForeignKeys().Where(key => key.PrincipalEntityType == userType))
            {
                foreach (var property in foreignKey.Properties)
                {
                    if (values[property.Name] is not Guid value || users.Contains(value))
                    {
                        continue;
                    }

                    if (property.ClrType == typeof(Guid?))
                    {
                        values[property.Name] = null;
                        continue;
                    }

                    throw new DomainException("La sauvegarde fait référence à un utilisateur absent de cette base. Créez cet utilisateur avant de restaurer le dossier.");
                }
            }

            row.Values = SerializeValues(entityType, values);
        }
    }

    /// <summary>
    /// Reuses the export walk, so exactly the rows an export of the target would contain are
    /// deleted, apart from the company and reference data.
    /// </summary>
    private async Task DeleteCompanyDataAsync(Guid companyId, CancellationToken cancellationToken)
    {
        var (_, existingRows) = await LoadCompanyRowsAsync(companyId, cancellationToken);
        var companyType = context.Model.FindEntityType(typeof(CompanyEntity))!;
        var referenceType = context.Model.FindEntityType(typeof(ReferenceDataEntity))!;
        foreach (var row in existingRows.Where(row => context.Model.FindEntityType(row.GetType()) != companyType &&
                                                      context.Model.FindEntityType(row.GetType()) != referenceType))
        {
            // The rows were read without tracking; setting the state attaches each one as deleted,
            // and EF orders the deletes by dependency in the single save.
            context.Entry(row).State = EntityState.Deleted;
        }

        await context.SaveChangesAsync(cancellationToken);
        context.ChangeTracker.Clear();
    }

    /// <summary>
    /// Inserts the merged reference rows, then either inserts the company or copies the incoming
    /// values onto the tracked existing row so it is updated in place. The incoming Id already
    /// equals the target id because BuildIdMap maps the source company to it.
    /// </summary>
    private async Task SaveCompanyAsync(object incoming, bool replace, IReadOnlyList<CompanyArchiveRow> references, IEntityType referenceType, CancellationToken cancellationToken)
    {
        context.AddRange(references.Select(row => CreateEntity(referenceType, row).Row));
        if (!replace)
        {
            context.Add(incoming);
        }
        else
        {
            var id = (Guid)incoming.GetType().GetProperty(nameof(CompanyEntity.Id))!.GetValue(incoming)!;
            var existing = await context.Companies.IgnoreQueryFilters()
                               .FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                           ?? throw new DomainException("Le dossier à remplacer est introuvable.");
            context.Entry(existing).CurrentValues.SetValues(incoming);
        }

        await context.SaveChangesAsync(cancellationToken);
        context.ChangeTracker.Clear();
    }

    /// <summary>
    /// Every row must name a model type that IsArchiveEntity accepts, so rows of excluded or owned
    /// types are refused.
    /// </summary>
    private List<(IEntityType Entity, object Row)> CreateEntities(List<CompanyArchiveRow> rows) =>
        rows.Select(row =>
        {
            var entityType = context.Model.FindEntityType(row.EntityType) ?? throw new DomainException(InvalidArchive);
            if (!IsArchiveEntity(entityType))
            {
                throw new DomainException(InvalidArchive);
            }

            var entity = CreateEntity(entityType, row);
            return (entityType, entity.Row);
        }).ToList();

    /// <summary>
    /// Needs a parameterless constructor. Only properties present in the row are set, so absent
    /// ones keep the fresh instance's defaults, and owned navigations are deserialized whole from
    /// their JSON.
    /// </summary>
    private (IEntityType EntityType, object Row) CreateEntity(IEntityType type, CompanyArchiveRow row)
    {
        var instance = Activator.CreateInstance(type.ClrType)
                       ?? throw new DomainException($"Impossible de restaurer le type « {type.ClrType.Name} ».");
        var values = DeserializeValues(row, type);
        var entry = context.Entry(instance);
        foreach (var property in type.GetProperties())
        {
            if (values.TryGetValue(property.Name, out var value))
            {
                entry.Property(property.Name).CurrentValue = value;
            }
        }

        foreach (var navigation in type.GetNavigations().Where(navigation => navigation.TargetEntityType.IsOwned()))
        {
            if (row.OwnedValues.TryGetValue(navigation.Name, out var ownedValue))
            {
                entry.Navigation(navigation.Name).CurrentValue = JsonSerializer.Deserialize(ownedValue, navigation.ClrType, Json);
            }
        }

        return (type, instance);
    }

    /// <summary>
    /// For foreign keys from a type to itself, each non-null Guid? value is recorded and cleared
    /// before insert, so no row depends on another row of the same table in the first save;
    /// ImportAsync restores them afterwards.
    /// </summary>
    private void DeferNullableSelfReferences(
        (IEntityType Entity, object Row) item,
        List<(object Entity, IProperty Property, Guid Value)> deferred)
    {
        var entry = context.Entry(item.Row);
        foreach (var foreignKey in item.Entity.GetForeignKeys().Where(key => key.DeclaringEntityType == key.PrincipalEntityType))
        {
            foreach (var property in foreignKey.Properties.Where(property => property.ClrType == typeof(Guid?)))
            {
                if (entry.Property(property.Name).CurrentValue is not Guid value)
                {
                    continue;
                }

                deferred.Add((item.Row, property, value));
                entry.Property(property.Name).CurrentValue = null;
            }
        }
    }

    /// <summary>
    /// Rows are identified by their "Id" value when it is a non-empty Guid string, and the first
    /// occurrence of an id wins. Importing into the same company keeps every id, while any other
    /// target gets fresh Guids. Example: source S, target T and row A give S→T and A→a new Guid.
    /// </summary>
    private static Dictionary<Guid, Guid> BuildIdMap(List<CompanyArchiveRow> rows, Guid sourceCompanyId, Guid targetCompanyId, string referenceEntityName)
    {
        var ids = new Dictionary<Guid, Guid> { [sourceCompanyId] = targetCompanyId };
        foreach (var row in rows.Where(row => row.EntityType != referenceEntityName))
        {
            if (row.Values.TryGetValue(nameof(CompanyEntity.Id), out var idValue) &&
                idValue.ValueKind == JsonValueKind.String &&
                idValue.TryGetGuid(out var key) &&
                key != Guid.Empty &&
                !ids.ContainsKey(key))
            {
                ids[key] = sourceCompanyId == targetCompanyId ? key : Guid.NewGuid();
            }
        }

        return ids;
    }

    /// <summary>
    /// Every Guid or Guid? property whose value is in the map is replaced. Other values, such as
    /// user ids or ids of existing rows, pass through unchanged, and owned JSON is rewritten
    /// recursively.
    /// </summary>
    private static void RemapRow(CompanyArchiveRow row, IEntityType type, IReadOnlyDictionary<Guid, Guid> ids)
    {
        var values = DeserializeValues(row, type);
        foreach (var property in type.GetProperties())
        {
            if (property.ClrType != typeof(Guid) && property.ClrType != typeof(Guid?))
            {
                continue;
            }

            if (values[property.Name] is Guid guid && ids.TryGetValue(guid, out var mapped))
            {
                values[property.Name] = mapped;
            }
        }

        row.Values = SerializeValues(type, values);
        foreach (var key in row.OwnedValues.Keys.ToArray())
        {
            row.OwnedValues[key] = RemapJson(row.OwnedValues[key], ids);
        }
    }

    /// <summary>
    /// A string that parses as a mapped Guid is replaced, and objects and arrays are rebuilt with
    /// remapped children. Any other value is cloned, so the result does not depend on its source
    /// JsonDocument.
    /// </summary>
    private static JsonElement RemapJson(JsonElement value, IReadOnlyDictionary<Guid, Guid> ids)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String when value.TryGetGuid(out var guid) && ids.TryGetValue(guid, out var mapped):
                return JsonSerializer.SerializeToElement(mapped);
            case JsonValueKind.Object:
                return JsonSerializer.SerializeToElement(value.EnumerateObject().ToDictionary(property => property.Name, property => RemapJson(property.Value, ids)));
            case JsonValueKind.Array:
                return JsonSerializer.SerializeToElement(value.EnumerateArray().Select(item => RemapJson(item, ids)).ToArray());
            default:
                return value.Clone();
        }
    }

    /// <summary>
    /// Concurrency tokens and values generated on add or update are left out, so on import they
    /// start from the new instance's defaults. Owned navigations are serialized as whole objects
    /// under their navigation names.
    /// </summary>
    private CompanyArchiveRow ToArchiveRow(object row)
    {
        var type = context.Model.FindEntityType(row.GetType())!;
        var entry = context.Entry(row);
        var values = type.GetProperties()
            .Where(property => !property.IsConcurrencyToken && property.ValueGenerated != ValueGenerated.OnAddOrUpdate)
            .ToDictionary(property => property.Name, property => entry.Property(property.Name).CurrentValue);
        var ownedValues = type.GetNavigations().Where(navigation => navigation.TargetEntityType.IsOwned())
            .ToDictionary(navigation => navigation.Name, navigation =>
                JsonSerializer.SerializeToElement(entry.Navigation(navigation.Name).CurrentValue, navigation.ClrType, Json));
        return new CompanyArchiveRow(type.Name, SerializeValues(type, values), ownedValues);
    }

    /// <summary>
    /// Used for merged reference rows, which carry no owned values.
    /// </summary>
    private static CompanyArchiveRow ToArchiveRow(IEntityType type, Dictionary<string, object?> values) =>
        new(type.Name, SerializeValues(type, values));

    /// <summary>
    /// Serializes each value with its property's CLR type; keys that are not properties of the type
    /// are dropped.
    /// </summary>
    private static Dictionary<string, JsonElement> SerializeValues(IEntityType type, Dictionary<string, object?> values) =>
        type.GetProperties().Where(property => values.ContainsKey(property.Name))
            .ToDictionary(property => property.Name, property => JsonSerializer.SerializeToElement(values[property.Name], property.ClrType, Json));

    /// <summary>
    /// Inverse of SerializeValues: properties missing from the row are also missing from the result
    /// rather than set to null.
    /// </summary>
    private static Dictionary<string, object?> DeserializeValues(CompanyArchiveRow row, IEntityType type)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var property in type.GetProperties())
        {
            if (row.Values.TryGetValue(property.Name, out var value))
            {
                values[property.Name] = JsonSerializer.Deserialize(value, property.ClrType, Json);
            }
        }

        return values;
    }

    /// <summary>
    /// Entity name plus the JSON of each key part joined by "|"; a key of Guid g and int 3 gives
    /// the name, a colon, then "g" in quotes, "|" and 3.
    /// </summary>
    private static string RowKey(EntityEntry entry, IEntityType type) =>
        type.Name + ":" + string.Join("|", type.FindPrimaryKey()!.Properties.Select(property => JsonSerializer.Serialize(entry.Property(property.Name).CurrentValue, Json)));

    /// <summary>
    /// Returns null when the value is null or not a Guid.
    /// </summary>
    private static Guid? ReadGuid(EntityEntry entry, IProperty property) =>
        entry.Property(property.Name).CurrentValue is Guid id ? id : null;

    /// <summary>
    /// Exact type match, so instances of derived types are not counted.
    /// </summary>
    private static int CountRows<TEntity>(IEnumerable<object> rows) =>
        rows.Count(row => row.GetType() == typeof(TEntity));

    private static bool IsArchiveEntity(IEntityType entityType) =>
        !entityType.IsOwned() && !ExcludedEntityNames.Contains(entityType.ClrType.Name);

    /// <summary>
    /// Each entry holds a single compact JSON document.
    /// </summary>
    private static async Task WriteEntryAsync<T>(ZipArchive zip, string name, T value, CancellationToken cancellationToken)
    {
        await using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        await JsonSerializer.SerializeAsync(stream, value, Json, cancellationToken);
    }

    /// <summary>
    /// The zip is reopened on each call. A missing entry, a null result and zip or JSON format
    /// errors all surface as the same invalid-archive DomainException.
    /// </summary>
    private static T ReadEntry<T>(byte[] content, string name) where T : class
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(content, writable: false), ZipArchiveMode.Read);
            var entry = zip.GetEntry(name) ?? throw new DomainException(InvalidArchive);
            using var stream = entry.Open();
            return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new DomainException(InvalidArchive);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or NotSupportedException)
        {
            throw new DomainException(InvalidArchive);
        }
    }

    /// <summary>
    /// Nullable members let an unrelated JSON file deserialize and then fail the checks in
    /// ReadInfo.
    /// </summary>
    private sealed record CompanyArchiveManifest(string? Format, int FormatVersion, CompanyBackupInfoDto? Company);
    private sealed record CompanyArchiveData(Guid CompanyId, List<CompanyArchiveRow> Rows);
    /// <summary>
    /// Settable properties let remapping and user validation replace Values in place; OwnedValues
    /// is keyed by navigation name.
    /// </summary>
    private sealed class CompanyArchiveRow(string entityType, Dictionary<string, JsonElement> values, Dictionary<string, JsonElement>? ownedValues = null)
    {
        public string EntityType { get; set; } = entityType;
        public Dictionary<string, JsonElement> Values { get; set; } = values;
        public Dictionary<string, JsonElement> OwnedValues { get; set; } = ownedValues ?? [];
    }
}
