/*
 * Stores payment methods via EF Core, mapping rows to domain objects with EntityMappers. The list
 * is limited to the company from the scope provider and sorted by name, while lookup, save and
 * delete work by id. SaveAsync inserts or updates depending on whether the id already exists.
 * TryDeleteAsync refuses to remove a method that a payment still references and reports this with
 * false rather than an exception.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class PaymentMethodRepository : IPaymentMethodRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public PaymentMethodRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<PaymentMethod?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var entity = await _context.PaymentMethods.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        return entity == null ? null : EntityMappers.ToDomain(entity);
    }

    public async Task<IReadOnlyList<PaymentMethod>> ListAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _context.PaymentMethods.AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);

        var list = new List<PaymentMethod>();
        list.AddRange(entities.Select(x => EntityMappers.ToDomain(x)));
        return list;
    }

    public async Task SaveAsync(PaymentMethod method, CancellationToken cancellationToken = default)
    {
        var entity = EntityMappers.ToEntity(method);

        // This works the same way as numbering policies: a probe by id picks either Update, which
        // overwrites all columns, or AddAsync. The change is then committed at once.
        var exists = await _context.PaymentMethods.AsNoTracking().AnyAsync(x => x.Id == entity.Id, cancellationToken);
        if (exists)
        {
            _context.PaymentMethods.Update(entity);
        }
        else
        {
            await _context.PaymentMethods.AddAsync(entity, cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // This check runs before any removal. For example, a single payment pointing at the id
        // makes the call return false and leaves the row untouched.
        var used = await _context.Payments.AsNoTracking().AnyAsync(x => x.PaymentMethodId == id, cancellationToken);
        if (used)
        {
            return false;
        }

        // Unlike the reads above, this query is tracked, because Remove needs the entity attached
        // to the context.
        var entity = await _context.PaymentMethods.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity == null)
        {
            // A missing id counts as success, so deleting the same method twice returns true both
            // times.
            return true;
        }

        _context.PaymentMethods.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
