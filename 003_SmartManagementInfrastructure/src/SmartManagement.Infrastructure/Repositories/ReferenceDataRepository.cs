/*
 * Stores and reads typed reference-data rows (code, description, rate) through the EF Core context
 * and exposes them as DTOs. Reads run without change tracking. Deletes and saves load the tracked
 * entity first so that Remove or property changes are written by SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class ReferenceDataRepository : IReferenceDataRepository
{
    private readonly SmartManagementDbContext _context;

    public ReferenceDataRepository(SmartManagementDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<ReferenceDataItemDto>> ListAsync(
        string type, CancellationToken cancellationToken = default)
    {
        // Lists only rows of the given type, sorted by code, and projects them in the query so
        // that no entities are materialized.
        return await _context.ReferenceDatas
            .AsNoTracking()
            .Where(x => x.Type == type)
            .OrderBy(x => x.Code)
            .Select(x => new ReferenceDataItemDto(
                x.Id, x.Type, x.Code, x.Description, x.Rate))
            .ToListAsync(cancellationToken);
    }

    public async Task<ReferenceDataItemDto?> GetByIdAsync(
        Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.ReferenceDatas
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new ReferenceDataItemDto(
                x.Id, x.Type, x.Code, x.Description, x.Rate))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// An update passes its own id as exceptId so that its current code isn't reported as a
    /// duplicate. With null, any row with that type and code counts.
    /// </summary>
    public async Task<bool> CodeExistsAsync(
        string type, string code, Guid? exceptId,
        CancellationToken cancellationToken = default)
    {
        return await _context.ReferenceDatas
            .AsNoTracking()
            .AnyAsync(x => x.Type == type && x.Code == code && x.Id != exceptId,
                      cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> TryDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Entidad registrada en el contexto (SİN AsNoTracking) para que Remove+SaveChanges funcione.
        var entity = await _context.ReferenceDatas
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken)
            .ConfigureAwait(false);

        // A missing row is reported as a successful delete.
        if (entity is null)
            return true;

        _context.ReferenceDatas.Remove(entity);

        try
        {
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (DbUpdateException)
        {
            // After a failed save the entity would stay marked Deleted. Detaching it keeps a later
            // SaveChangesAsync on this context from retrying the delete.
            _context.Entry(entity).State = EntityState.Detached;
            return false;
        }
    }

    public async Task<ReferenceDataItemDto> SaveAsync(
        ReferenceDataItemDto item,
        CancellationToken cancellationToken = default)
    {
        // An empty id means insert. A non-empty id with no matching row also inserts, keeping the
        // caller's id.
        var entity = item.Id == Guid.Empty
            ? null
            : await _context.ReferenceDatas
                .FirstOrDefaultAsync(x => x.Id == item.Id, cancellationToken)
                .ConfigureAwait(false);

        if (entity is null)
        {
            entity = new ReferenceDataEntity
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Type = item.Type
            };

            await _context.ReferenceDatas.AddAsync(entity, cancellationToken)
                          .ConfigureAwait(false);
        }

        entity.Code = item.Code;
        // The DTO's Label is stored as Description.
        entity.Description = item.Label;
        entity.Rate = item.Rate;

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return new ReferenceDataItemDto(
            entity.Id, entity.Type, entity.Code, entity.Description, entity.Rate);
    }
}
