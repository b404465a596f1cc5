using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

public sealed class NumberingPolicy : CompanyScopedAggregateRoot
{
    /// <summary>Longueur maximale du préfixe : une borne de stockage, pas un choix métier.</summary>
    public const int MaxPrefixLength = 20;

    public NumberingType DocumentType { get; private set; }

    public string Prefix { get; private set; }

    public int NextSequence { get; private set; }

    private NumberingPolicy()
    {
    }

    public NumberingPolicy(Guid companyId, NumberingType documentType, string prefix, int initialSequence = 1)
        : base(companyId)
    {
        if (!Enum.IsDefined(documentType))
        {
            throw new DomainException("Document type is invalid.");
        }

        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new DomainException("Numbering prefix is required.");
        }

        DocumentType = documentType;
        Prefix = prefix.Trim();
        NextSequence = initialSequence;
    }

    public NumberingPolicy(Guid id, Guid companyId, NumberingType documentType, string prefix, int nextSequence)
        : this(companyId, documentType, prefix, nextSequence)
    {
        Id = id;
    }

    public void ChangePrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new DomainException("Numbering prefix is required.");
        }

        if (prefix.Trim().Length > MaxPrefixLength)
        {
            throw new DomainException($"Numbering prefix is limited to {MaxPrefixLength} characters.");
        }

        Prefix = prefix.Trim();
        MarkUpdated();
    }

    /// <summary>Remplace les jetons par l'année en cours ; sans jeton, le préfixe est rendu tel quel.</summary>
    public static string ExpandPrefix(string prefix, DateTime? at = null)
    {
        var now = at ?? DateTime.Now;

        return prefix.Trim()
            .Replace("YYYY", now.Year.ToString("D4"), StringComparison.OrdinalIgnoreCase)
            .Replace("YY", (now.Year % 100).ToString("D2"), StringComparison.OrdinalIgnoreCase)
            .Replace("MM", now.Month.ToString("D2"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Numéro affiché, p. ex. <c>FA-2026-000014</c>.</summary>
    public string NextNumber(DateTime? at = null) => $"{ExpandPrefix(Prefix, at)}-{NextSequence:D6}";

    /// <summary>
    /// Dit si un numéro a bien la forme de ceux émis aujourd'hui par cette politique (préfixe
    /// développé suivi de chiffres). Volontairement permissif sur la longueur de séquence.
    /// </summary>
    public bool IsGeneratedFormat(string code)
    {
        var expandedPrefix = ExpandPrefix(Prefix, DateTime.Today) + "-";
        var text = code.Trim();

        return text.Length > expandedPrefix.Length
            && text.StartsWith(expandedPrefix, StringComparison.OrdinalIgnoreCase)
            && text[expandedPrefix.Length..].All(char.IsAsciiDigit);
    }

    public void Advance()
    {
        NextSequence++;
        MarkUpdated();
    }

    /// <summary>
    /// Rembobine d'un cran si <paramref name="number"/> est bien celui qui venait d'être émis.
    /// </summary>
    public bool TryRewind(string number)
    {
        if (NextSequence <= 1
            || !string.Equals(number, $"{ExpandPrefix(Prefix)}-{NextSequence - 1:D6}", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        NextSequence--;
        MarkUpdated();
        return true;
    }
}
