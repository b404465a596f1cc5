using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class CommissionRateRepository : ICommissionRateRepository
{
    private SmartManagementDbContext Db { get; }
    private ICompanyScopeProvider CompanyScope { get; }

    public CommissionRateRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        Db = context;
        CompanyScope = companyScope;
    }

    public async Task<IReadOnlyList<CommissionRate>> ListAsync(CancellationToken cancellationToken = default)
    {
        // There is no ordering clause, so the list follows the order in which the database returns
        // rows.
        var entities = await Db.CommissionRates
            .AsNoTracking()
            .Where(r => r.CompanyId == CompanyScope.CurrentCompanyId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var list = new List<CommissionRate>();
        list.AddRange(entities.Select(ToDomain));
        return list.AsReadOnly();
    }

    public async Task<CommissionRate?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await Db.CommissionRates
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == CompanyScope.CurrentCompanyId, cancellationToken)
            .ConfigureAwait(false);

        return entity != null ? ToDomain(entity) : null;
    }

    public async Task SaveAsync(CommissionRate rate, CancellationToken cancellationToken = default)
    {
        // This query is tracked, unlike the reads, so SaveChangesAsync detects the property
        // assignments below.
        var entity = await Db.CommissionRates
            .FirstOrDefaultAsync(r => r.Id == rate.Id && r.CompanyId == CompanyScope.CurrentCompanyId, cancellationToken)
            .ConfigureAwait(false);

        if (entity == null)
        {
            // Id and CompanyId are set only when the row is created, and an existing row keeps
            // them. On an update, only the commercial, family and rate values are overwritten.
            entity = new CommissionRateEntity
            {
                Id = rate.Id,
                CompanyId = rate.CompanyId
            };
            Db.CommissionRates.Add(entity);
        }

        entity.CommercialId = rate.CommercialId;
        entity.FamilyId = rate.FamilyId;
        entity.Rate = rate.Rate;

        await Db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await Db.CommissionRates
            .FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == CompanyScope.CurrentCompanyId, cancellationToken)
            .ConfigureAwait(false);

        // An unknown id, or one that belongs to another company, changes nothing and issues no
        // save.
        if (entity != null)
        {
            Db.CommissionRates.Remove(entity);
            await Db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The constructor arguments are positional and the id comes last, so a new field must be
    /// inserted in the matching position.
    /// </summary>
    private static CommissionRate ToDomain(CommissionRateEntity e)
    {
        return new CommissionRate(
            e.CompanyId,
            e.CommercialId,
            e.FamilyId,
            e.Rate,
            e.Id);
    }
}
