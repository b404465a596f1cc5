/*
 * Stores and reads document attachments through Entity Framework Core, limiting every lookup to
 * the company returned by the company scope provider. Reads come back either as a full domain
 * attachment that includes the file content, or as lightweight DTO rows for a document. Each add
 * and delete saves right away, so callers need no separate save step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;

using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Repositories;

public sealed class DocumentAttachmentRepository : IDocumentAttachmentRepository
{
    private readonly SmartManagementDbContext _context;
    private readonly ICompanyScopeProvider _companyScope;

    public DocumentAttachmentRepository(
        SmartManagementDbContext context,
        ICompanyScopeProvider companyScope)
    {
        _context = context;
        _companyScope = companyScope;
    }

    public async Task<DocumentAttachment?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // No tracking, because the row is only mapped to a new domain object. A matching id that
        // belongs to another company returns null, just as a missing id does.
        var entity = await _context.DocumentAttachments
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId,
                cancellationToken)
            .ConfigureAwait(false);

        return entity == null
            ? null
            : new DocumentAttachment(
                entity.Id,
                entity.CompanyId,
                entity.DocumentId,
                entity.FileName,
                entity.ContentType,
                entity.Content,
                entity.CreatedAt,
                entity.CreatedBy);
    }

    public async Task<IReadOnlyList<DocumentAttachmentDto>> ListByDocumentAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        // Projecting inside the query means only the listed columns are selected, so file content
        // is never loaded for listings. Rows come back oldest first, and an empty list is returned
        // when nothing matches.
        return await _context.DocumentAttachments
            .AsNoTracking()
            .Where(x => x.DocumentId == documentId && x.CompanyId == _companyScope.CurrentCompanyId)
            .OrderBy(x => x.CreatedAt)
            .Select(x => new DocumentAttachmentDto(
                x.Id,
                x.DocumentId,
                x.FileName,
                x.ContentType,
                x.Size,
                x.CreatedAt,
                x.CreatedBy))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task AddAsync(
        DocumentAttachment attachment,
        CancellationToken cancellationToken = default)
    {
        // The company id comes from the attachment itself, not from the current scope. Adding only
        // stages the row; the save below commits it.
        await _context.DocumentAttachments.AddAsync(
            new DocumentAttachmentEntity
            {
                Id = attachment.Id,
                CompanyId = attachment.CompanyId,
                DocumentId = attachment.DocumentId,
                FileName = attachment.FileName,
                ContentType = attachment.ContentType,
                Size = attachment.Size,
                Content = attachment.Content,
                CreatedAt = attachment.CreatedAt,
                CreatedBy = attachment.CreatedBy
            },
            cancellationToken)
            .ConfigureAwait(false);

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // This lookup is tracked, unlike the reads, because Remove needs an entity the context is
        // tracking.
        var entity = await _context.DocumentAttachments
            .FirstOrDefaultAsync(
                x => x.Id == id && x.CompanyId == _companyScope.CurrentCompanyId,
                cancellationToken)
            .ConfigureAwait(false);

        // An unknown id, or one owned by another company, is ignored without any error.
        if (entity == null)
        {
            return;
        }

        _context.DocumentAttachments.Remove(entity);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
