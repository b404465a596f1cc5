using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class PaymentTermRepository : IPaymentTermRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public PaymentTermRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<PaymentTerm?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        PaymentTermEntity? entity = await _context.PaymentTerms.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);

        return entity == null ? null : entity.ToDomain();
    }

    public async Task<IReadOnlyList<PaymentTerm>> ListAsync(CancellationToken cancellationToken = default)
    {
        List<PaymentTermEntity> entities = await _context.PaymentTerms.AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderBy(x => x.Days).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);

        List<PaymentTerm> result = new List<PaymentTerm>();
        result.AddRange(entities.Select(x => x.ToDomain()));
        return result;
    }

    public async Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        PaymentTermEntity? entity = await _context.PaymentTerms.FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken).ConfigureAwait(false);
        if (entity == null)
        {
            // A term that does not exist, or that belongs to another company, counts as already
            // deleted.
            return true;
        }

        _context.PaymentTerms.Remove(entity);
        try
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DbUpdateException)
        {
            // A delete the database rejects, for example through a constraint, returns false;
            // detaching the entity stops its pending Deleted state from being sent again by a
            // later save on the same context.
            _context.Entry(entity).State = EntityState.Detached;
            return false;
        }
    }

    public async Task SaveAsync(PaymentTerm term, CancellationToken cancellationToken = default)
    {
        PaymentTermEntity entity = term.ToEntity();
        // Only the id's existence is queried, so no instance is tracked that would clash with
        // Update attaching the mapped entity.
        bool exists = await _context.PaymentTerms.AsNoTracking().AnyAsync(x => x.Id == entity.Id, cancellationToken);
        if (exists)
        {
            // Update marks the mapped entity as Modified, so its columns are written from the
            // domain term's values.
            _context.PaymentTerms.Update(entity);
        }
        else
        {
            await _context.PaymentTerms.AddAsync(entity, cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
