using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// Une lettre de relance envoyée à un client pour ses factures impayées — une trace
/// (Commercial → Relances). La suivante est proposée à partir de la précédente : niveau
/// plus un, à dix jours d'écart au moins, au plus trois.
/// </summary>
public sealed class PaymentReminder : CompanyScopedAggregateRoot
{
    public const int MaxLevel = 3;

    /// <summary>Le client relancé.</summary>
    public Guid ThirdId { get; private set; }

    /// <summary>Niveau de la relance, entre 1 et 3.</summary>
    public int Level { get; private set; }

    public DateOnly Date { get; private set; }

    public ReminderChannel Channel { get; private set; }

    /// <summary>Le total relancé, toutes les factures ensemble.</summary>
    public decimal Amount { get; private set; }

    public IReadOnlyList<Guid> DocumentIds { get; private set; } = [];

    /// <summary>L'adresse de messagerie visée.</summary>
    public string? Recipient { get; private set; }

    private PaymentReminder() { }

    public PaymentReminder(Guid companyId, Guid thirdId, int level, DateOnly date,
        ReminderChannel channel, decimal amount, IReadOnlyList<Guid> documentIds,
        string? recipient, string createdBy)
        : base(companyId)
    {
        if (thirdId == Guid.Empty)
            throw new DomainException("A reminder must concern a customer.");
        if (level is < 1 or > MaxLevel)
            throw new DomainException($"The reminder level must be between 1 and {MaxLevel}.");
        if (amount <= 0)
            throw new DomainException("A reminder concerns a positive amount.");
        if (documentIds is null || documentIds.Count == 0)
            throw new DomainException("A reminder concerns at least one invoice.");

        ThirdId = thirdId;
        Level = level;
        Date = date;
        Channel = channel;
        Amount = amount;
        DocumentIds = [.. documentIds.Distinct()];
        Recipient = string.IsNullOrWhiteSpace(recipient) ? null : recipient.Trim();
        SetAudit(createdBy);
    }

    public PaymentReminder(Guid id, Guid companyId, Guid thirdId, int level, DateOnly date,
        ReminderChannel channel, decimal amount, IReadOnlyList<Guid> documentIds,
        string? recipient, DateTime createdAt, string createdBy)
        : this(companyId, thirdId, level, date, channel, amount, documentIds, recipient, createdBy)
    {
        Id = id;
        CreatedAt = createdAt;
        UpdatedAt = createdAt;
    }

    /// <summary>
    /// Le niveau que propose la suivante : le premier si rien n'a jamais été envoyé, puis
    /// le précédent plus un, jamais plus vite que tous les <paramref name="minimumDays"/>,
    /// jamais au-delà du dernier niveau.
    /// </summary>
    public static int SuggestNextLevel(PaymentReminder? last, DateOnly today, int minimumDays = 10) =>
        last is null
            ? 1
            : today.DayNumber - last.Date.DayNumber < minimumDays
                ? last.Level
                : Math.Min(MaxLevel, last.Level + 1);
}
