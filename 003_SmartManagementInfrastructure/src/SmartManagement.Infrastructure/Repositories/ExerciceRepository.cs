using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Mapping;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ExerciceRepository : IExerciceRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public ExerciceRepository(SmartManagementDbContext context, ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<Exercice?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Matching CompanyId as well as Id means an id belonging to another company returns null
        // instead of its record.
        var entity = await _context.Exercices.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId, cancellationToken);
        return entity?.ToDomain();
    }

    public async Task<IReadOnlyList<Exercice>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Periods come back ordered newest start date first.
        var entities = await _context.Exercices
            .AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderByDescending(x => x.StartDate)
            .ToListAsync(cancellationToken);

        return [.. entities.Select(x => x.ToDomain())];
    }

    public async Task<Exercice?> GetByDateAsync(DateOnly date, CancellationToken cancellationToken = default)
    {
        var day = date.ToDateTime(TimeOnly.MinValue);
        var entity = await _context.Exercices
            .AsNoTracking()
            .Where(x => x.CompanyId == _companyScope.CurrentCompanyId && x.StartDate <= day && x.EndDate >= day)
            .OrderBy(x => x.Status)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return entity?.ToDomain();
    }

    public async Task SaveAsync(Exercice exercice, CancellationToken cancellationToken = default)
    {
        var entity = exercice.ToEntity();
        // The existence check matches on id alone, so an existing row is updated in full and
        // otherwise a new one is added.
        var exists = await _context.Exercices
            .AsNoTracking()
            .AnyAsync(x => x.Id == entity.Id, cancellationToken);

        if (exists)
        {
            _context.Exercices.Update(entity);
        }
        else
        {
            await _context.Exercices.AddAsync(entity, cancellationToken);
        }

        await _context.SaveChangesAsync(cancellationToken);
    }
}
