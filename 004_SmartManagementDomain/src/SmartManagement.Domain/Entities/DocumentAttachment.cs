/*
 * Holds the bytes of a file attached to one document of a company. The creating constructor
 * rejects an empty document id, a blank name, and content that is empty or larger than MaxSize.
 * The rebuilding constructor runs the same checks through the first one, then replaces Id and
 * timestamps.
 */
using System.IO;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>Fichier joint à un document commercial.</summary>
public sealed class DocumentAttachment : CompanyScopedAggregateRoot
{
    /// <summary>Taille maximale d'un fichier joint : 10 Mo.</summary>
    public const long MaxSize = 10 * 1024 * 1024;

    public Guid DocumentId { get; private set; }

    public string FileName { get; private set; }

    public string ContentType { get; private set; }

    /// <summary>
    /// Size is read from Content each time and is never stored.
    /// </summary>
    public long Size => Content.Length;

    public byte[] Content { get; private set; } = [];

    private DocumentAttachment()
    {
    }

    public DocumentAttachment(
        Guid companyId,
        Guid documentId,
        string fileName,
        string contentType,
        byte[] content,
        string createdBy) : base(companyId)
    {
        if (documentId == Guid.Empty)
        {
            throw new DomainException("An attachment must belong to a document.");
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new DomainException("The attachment needs a file name.");
        }

        if (content is null || content.Length == 0)
        {
            throw new DomainException("The attached file is empty.");
        }

        // 10,485,760 bytes is still accepted. One byte more is rejected.
        if (content.Length > MaxSize)
        {
            throw new DomainException($"The attached file exceeds {MaxSize / 1024 / 1024} MB.");
        }

        DocumentId = documentId;
        // Path.GetFileName keeps only the last path segment, so "docs/report.pdf" becomes
        // "report.pdf".
        FileName = Path.GetFileName(fileName.Trim());
        // A blank content type falls back to the generic binary type.
        ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType.Trim();
        Content = content;
        SetAudit(createdBy);
    }

    public DocumentAttachment(
        Guid id,
        Guid companyId,
        Guid documentId,
        string fileName,
        string contentType,
        byte[] content,
        DateTime createdAt,
        string createdBy) : this(companyId, documentId, fileName, contentType, content, createdBy)
    {
        // Set after the chained checks. UpdatedAt is made equal to createdAt.
        Id = id;
        CreatedAt = createdAt;
        UpdatedAt = createdAt;
    }
}
