using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

/// <summary>
/// EF Core adapter for promotions, scoped to the current company.
/// </summary>
public sealed class PromotionRepository : IPromotionRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public PromotionRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<Promotion>> ListAsync(DateOnly? activeOn = null, CancellationToken cancellationToken = default)
    {
        IQueryable<PromotionEntity> query = _context.Promotions.AsNoTracking()
            .Where(p => p.CompanyId == _companyScope.CurrentCompanyId);
            
        // With no date given, all of the company's promotions are returned.
        if (activeOn.HasValue)
        {
            // Both stored dates are also at midnight, so the range is inclusive at each end: a
            // promotion from 1 Mar to 31 Mar matches activeOn 31 Mar because 31 Mar 00:00 >= 31
            // Mar 00:00.
            var date = activeOn.Value.ToDateTime(TimeOnly.MinValue);
            query = query.Where(p => p.StartDate <= date && p.EndDate >= date);
        }
        
        // Latest start date comes first.
        var entities = await query.OrderByDescending(p => p.StartDate).ToListAsync(cancellationToken).ConfigureAwait(false);
        return [.. entities.Select(ToDomain)];
    }

    public async Task<Promotion?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.Promotions.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id && p.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        return entity is null ? null : ToDomain(entity);
    }

    public async Task SaveAsync(Promotion promotion, CancellationToken cancellationToken = default)
    {
        // Tracked query, so the assignments below are written by SaveChangesAsync.
        var entity = await _context.Promotions.FirstOrDefaultAsync(p => p.Id == promotion.Id && p.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        if (entity is null)
        {
            // Id and CompanyId are set only on insert; an update never changes them.
            entity = new PromotionEntity { Id = promotion.Id, CompanyId = promotion.CompanyId };
            _context.Promotions.Add(entity);
        }

        entity.Name = promotion.Name;
        entity.StartDate = promotion.StartDate.ToDateTime(TimeOnly.MinValue);
        entity.EndDate = promotion.EndDate.ToDateTime(TimeOnly.MinValue);
        entity.ProductId = promotion.ProductId;
        entity.ProductFamilyId = promotion.ProductFamilyId;
        entity.CustomerFamilyId = promotion.CustomerFamilyId;
        entity.DiscountRate = promotion.DiscountRate;

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.Promotions.FirstOrDefaultAsync(p => p.Id == id && p.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        // An unknown id, or one owned by another company, does nothing and issues no save.
        if (entity is not null)
        {
            _context.Promotions.Remove(entity);
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// DateOnly.FromDateTime drops the stored midnight time.
    /// </summary>
    private static Promotion ToDomain(PromotionEntity e) => new Promotion(
        e.CompanyId,
        e.Name,
        DateOnly.FromDateTime(e.StartDate),
        DateOnly.FromDateTime(e.EndDate),
        e.ProductId,
        e.ProductFamilyId,
        e.CustomerFamilyId,
        e.DiscountRate,
        e.Id);
}
