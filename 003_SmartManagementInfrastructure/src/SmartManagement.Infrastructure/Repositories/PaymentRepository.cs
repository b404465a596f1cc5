using Microsoft.EntityFrameworkCore;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Mapping;
using SmartManagement.Infrastructure.Models;
using SmartManagement.Infrastructure.Persistence;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class PaymentRepository : IPaymentRepository
{
    private readonly SmartManagementDbContext _context;

    public PaymentRepository(SmartManagementDbContext context)
    {
        _context = context;
    }

    public async Task<Payment?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Allocations are loaded eagerly so the domain payment is built with its full allocation
        // list; without tracking the result is detached, and changes to it reach the database only
        // through SaveAsync.
        PaymentEntity? entity = await _context.Payments.AsNoTracking()
            .Include(x => x.Allocations)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

        return entity == null ? null : entity.ToDomain();
    }

    public async Task<IReadOnlyList<Payment>> ListByThirdAsync(Guid thirdId, CancellationToken cancellationToken = default)
    {
        List<PaymentEntity> entities = await _context.Payments.AsNoTracking()
            .Include(x => x.Allocations)
            .Where(x => x.ThirdId == thirdId)
            .ToListAsync(cancellationToken);

        List<Payment> result = new List<Payment>();
        result.AddRange(entities.Select(x => x.ToDomain()));
        return result;
    }

    public async Task<IReadOnlyList<Payment>> ListByCompanyAsync(CancellationToken cancellationToken = default)
    {
        List<PaymentEntity> entities = await _context.Payments.AsNoTracking()
            .Include(x => x.Allocations)
            .ToListAsync(cancellationToken);

        List<Payment> result = new List<Payment>();
        result.AddRange(entities.Select(x => x.ToDomain()));
        return result;
    }

    public async Task<IReadOnlyList<DocumentPaymentDto>> ListDocumentPaymentsAsync(
        Guid documentId, CancellationToken cancellationToken = default)
    {
        // Produces one row per allocation that targets the document, so a payment with two
        // allocations to the same document yields two rows; payments with Cancelled status are
        // left out.
        var rows = await (from a in _context.PaymentAllocations.AsNoTracking()
                          join payment in _context.Payments.AsNoTracking() on a.PaymentId equals payment.Id
                          join method in _context.PaymentMethods.AsNoTracking() on payment.PaymentMethodId equals method.Id into methods
                          from method in methods.DefaultIfEmpty()
                          where a.DocumentId == documentId && payment.Status != (int)PaymentStatus.Cancelled
                          select new
            {
                Id = a.PaymentId,
                AllocationId = a.Id,
                payment.Number,
                payment.Date,
                Method = method == null ? string.Empty : method.Name,
                payment.Reference,
                payment.IsAdvance,
                a.Amount,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The stored date's time part is dropped when it is converted to DateOnly.
        return rows.Select(r => new DocumentPaymentDto(
            r.Id, r.AllocationId, r.Number, DateOnly.FromDateTime(r.Date),
            r.Method, r.Reference, r.IsAdvance, r.Amount)).ToArray();
    }

    public async Task<IReadOnlyList<AvailablePaymentDto>> ListAvailablePaymentsAsync(
        Guid thirdId, CancellationToken cancellationToken = default)
    {
        var rows = await (from p in _context.Payments.AsNoTracking()
                          join method in _context.PaymentMethods.AsNoTracking() on p.PaymentMethodId equals method.Id into methods
                          from method in methods.DefaultIfEmpty()
                          where p.ThirdId == thirdId && p.Status != (int)PaymentStatus.Cancelled
                          select new
            {
                p.Id,
                p.Number,
                p.Date,
                Method = method == null ? string.Empty : method.Name,
                p.IsAdvance,
                p.Amount,
                AllocatedAmount = p.Allocations.Sum(a => a.Amount),
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows.Select(r => new AvailablePaymentDto(
            r.Id, r.Number, DateOnly.FromDateTime(r.Date), r.Method, r.IsAdvance,
            r.Amount, r.Amount - r.AllocatedAmount)).ToArray();
    }

    public async Task SaveAsync(Payment payment, CancellationToken cancellationToken = default)
    {
        PaymentEntity entity = payment.ToEntity();
        // Loaded with tracking, unlike the read methods, so edits to this entity and its
        // allocation collection are detected by SaveChangesAsync.
        PaymentEntity? existing = await _context.Payments
            .Include(x => x.Allocations)
            .FirstOrDefaultAsync(x => x.Id == entity.Id, cancellationToken);

        if (existing == null)
        {
            await _context.Payments.AddAsync(entity, cancellationToken);
        }
        else
        {
            // Copies the payment's scalar values only; the allocation collection is reconciled by
            // id in the two loops below.
            _context.Entry(existing).CurrentValues.SetValues(entity);

            // Example: stored allocations A and B, incoming B and C: A is removed here, C is added
            // in the next loop and B stays as tracked. ToList takes the matches before the loop
            // changes the collection being filtered.
            foreach (PaymentAllocationEntity removed in existing.Allocations
                         .Where(a => entity.Allocations.All(n => n.Id != a.Id)).ToList())
            {
                existing.Allocations.Remove(removed);
                _context.Remove(removed);
            }

            foreach (PaymentAllocationEntity added in entity.Allocations
                         .Where(n => existing.Allocations.All(a => a.Id != n.Id)).ToList())
            {
                existing.Allocations.Add(added);
                // Set to Added explicitly so the new allocation is inserted rather than treated as
                // an existing row.
                _context.Entry(added).State = EntityState.Added;
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task SaveSettlementAsync(Payment payment, IReadOnlyList<CommercialDocument> documents, CancellationToken cancellationToken = default)
    {
        // The payment is added as new without checking for a stored row with the same id.
        await _context.Payments.AddAsync(payment.ToEntity(), cancellationToken).ConfigureAwait(false);
        foreach (CommercialDocument document in documents)
        {
            await DocumentPersistence.TrackAsync(_context, document, cancellationToken).ConfigureAwait(false);
        }

        // A single save writes the payment and every tracked document in the same SaveChanges
        // call.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
