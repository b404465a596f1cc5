/*
 * Models a payment with a third party and tracks how much of its amount has been allocated to
 * documents. A payment starts as Draft. It must be validated before Allocate accepts amounts, then
 * moves between Validated, PartiallyAllocated and FullyAllocated as allocations are added or
 * removed. Cancel ends it unless it is fully allocated. AllocatedAmount moves with the allocation
 * list in Allocate and CancelAllocation, and Restore recomputes it from the restored allocations.
 * PaymentAllocation records one allocated amount with its payment and document ids and a UTC
 * timestamp.
 */
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Entities;

public class Payment : CompanyScopedAggregateRoot
{
    public PaymentType Type { get; private set; }

    public PaymentStatus Status { get; private set; }

    public string Number { get; private set; }

    public DateOnly Date { get; private set; }

    public Guid ThirdId { get; private set; }

    public Guid ExerciceId { get; private set; }

    public Guid PaymentMethodId { get; private set; }

    public decimal Amount { get; private set; }

    public decimal AllocatedAmount { get; private set; }

    public string? Reference { get; private set; }

    public string? Notes { get; private set; }

    public string? BankName { get; private set; }

    public string? AccountHolder { get; private set; }

    public DateOnly? DueDate { get; private set; }

    public bool IsAdvance { get; private set; }

    /// <summary>
    /// Changed only by Allocate, CancelAllocation and Restore, each of which also sets
    /// AllocatedAmount so the total follows the list.
    /// </summary>
    private readonly List<PaymentAllocation> _allocations = [];

    public IReadOnlyList<PaymentAllocation> Allocations => _allocations.AsReadOnly();

    protected Payment()
    {
    }

    /// <summary>
    /// A new payment is always Draft with nothing allocated. Its number must be non-blank and its
    /// amount strictly positive, so zero or negative amounts throw.
    /// </summary>
    public Payment(Guid companyId, PaymentType type, string number, DateOnly date, Guid thirdId, Guid exerciceId,
        Guid paymentMethodId, decimal amount, bool isAdvance = false) : base(companyId)
    {
        if (string.IsNullOrWhiteSpace(number))
        {
            throw new DomainException("Payment number required.");
        }

        if (amount <= 0)
        {
            throw new DomainException("Payment amount must be positive.");
        }

        Type = type;
        Number = number;
        Date = date;
        ThirdId = thirdId;
        ExerciceId = exerciceId;
        PaymentMethodId = paymentMethodId;
        Amount = amount;
        AllocatedAmount = 0;
        IsAdvance = isAdvance;
        Status = PaymentStatus.Draft;
    }

    /// <summary>Reconstitution depuis la persistance.</summary>
    public static Payment Restore(
        Guid id,
        Guid companyId,
        PaymentType type,
        string number,
        DateOnly date,
        Guid thirdId,
        Guid exerciceId,
        Guid paymentMethodId,
        decimal amount,
        bool isAdvance,
        PaymentStatus status,
        string? reference,
        string? notes,
        IEnumerable<PaymentAllocation> allocations,
        DateTime createdAt,
        DateTime updatedAt,
        string? bankName = null,
        string? accountHolder = null,
        DateOnly? dueDate = null)
    {
        // Going through the public constructor re-applies the number and amount checks to
        // persisted data. The initializer then overwrites the Id, the Draft status and the
        // timestamps that construction produced.
        var restored = new Payment(companyId, type, number, date, thirdId, exerciceId, paymentMethodId, amount, isAdvance)
        {
            Id = id,
            Status = status,
            Reference = reference,
            Notes = notes,
            BankName = bankName,
            AccountHolder = accountHolder,
            DueDate = dueDate,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt
        };

        restored._allocations.AddRange(allocations);
        // The allocated total is derived rather than read back. For example, stored allocations of
        // 30 and 20 give 50. Status is kept as persisted and is not recomputed from this total.
        restored.AllocatedAmount = restored._allocations.Sum(allocation => allocation.Amount);

        return restored;
    }

    public void SetDetails(string? reference, string? notes)
    {
        Reference = reference;
        Notes = notes;

        MarkUpdated();
    }

    public void Validate()
    {
        if (Status != PaymentStatus.Draft)
        {
            throw new DomainException("Only draft payments can be validated.");
        }

        Status = PaymentStatus.Validated;

        MarkUpdated();
    }

    public void SetInstrumentDetails(string? bankName, string? accountHolder, DateOnly? dueDate)
    {
        if (Status != PaymentStatus.Draft)
        {
            throw new DomainException("Seul un règlement brouillon peut être modifié.");
        }

        BankName = bankName?.Trim();
        AccountHolder = accountHolder?.Trim();
        DueDate = dueDate;

        MarkUpdated();
    }

    public void Cancel()
    {
        // A partially allocated payment can still be cancelled, and its existing allocations stay
        // in the list.
        if (Status == PaymentStatus.FullyAllocated)
        {
            throw new DomainException("Cannot cancel a fully allocated payment.");
        }

        if (Status == PaymentStatus.Cancelled)
        {
            return; // idempotent
        }

        Status = PaymentStatus.Cancelled;

        MarkUpdated();
    }

    public void Allocate(Guid documentId, decimal amountToAllocate)
    {
        // Validated, PartiallyAllocated and FullyAllocated pass this check. For a FullyAllocated
        // payment the remaining amount is 0, so the range check below rejects any amount.
        if (Status == PaymentStatus.Draft || Status == PaymentStatus.Cancelled)
        {
            throw new DomainException("Payment must be validated before allocation.");
        }

        var remaining = Amount - AllocatedAmount;

        // With Amount 100 and AllocatedAmount 70, remaining is 30. In that case 30 is accepted,
        // while 0 or 30.01 throws.
        if (amountToAllocate <= 0 || amountToAllocate > remaining)
        {
            throw new DomainException($"Allocation amount must be between 0 and {remaining}.");
        }

        var allocation = new PaymentAllocation(Id, documentId, amountToAllocate);
        _allocations.Add(allocation);

        AllocatedAmount += amountToAllocate;

        // The range check keeps AllocatedAmount at or below Amount, so only exact equality reaches
        // FullyAllocated. For example, 70 plus 30 against 100 gives FullyAllocated.
        Status = AllocatedAmount >= Amount ? PaymentStatus.FullyAllocated : PaymentStatus.PartiallyAllocated;

        MarkUpdated();
    }

    public void CancelAllocation(Guid allocationId)
    {
        var allocation = _allocations.FirstOrDefault(a => a.Id == allocationId)
            ?? throw new DomainException("Allocation not found.");

        AllocatedAmount -= allocation.Amount;
        _allocations.Remove(allocation);

        // A cancelled payment stays Cancelled. Otherwise the status is derived from the new total.
        // With Amount 100 and allocations of 60 and 40, removing the 40 leaves 60 and gives
        // PartiallyAllocated, while removing both gives Validated.
        Status = Status == PaymentStatus.Cancelled
            ? PaymentStatus.Cancelled
            : AllocatedAmount <= 0
            ? PaymentStatus.Validated
            : AllocatedAmount >= Amount
                ? PaymentStatus.FullyAllocated
                : PaymentStatus.PartiallyAllocated;

        MarkUpdated();
    }

    /// <summary>
    /// Same difference that Allocate uses as the upper bound for a new allocation.
    /// </summary>
    public decimal RemainingAmount => Amount - AllocatedAmount;
}

public class PaymentAllocation
{
    public Guid Id { get; private set; }

    public Guid PaymentId { get; private set; }

    public Guid DocumentId { get; private set; }

    public decimal Amount { get; private set; }

    public DateTimeOffset AllocatedAtUtc { get; private set; }

    protected PaymentAllocation()
    {
    }

    /// <summary>
    /// Each new allocation gets a fresh Guid and the current UTC time.
    /// </summary>
    public PaymentAllocation(Guid paymentId, Guid documentId, decimal amount)
    {
        Id = Guid.NewGuid();
        PaymentId = paymentId;
        DocumentId = documentId;
        Amount = amount;
        AllocatedAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Rebuilds a stored allocation, keeping its id and timestamp as given.
    /// </summary>
    public PaymentAllocation(Guid id, Guid paymentId, Guid documentId, decimal amount, DateTimeOffset allocatedAtUtc)
    {
        Id = id;
        PaymentId = paymentId;
        DocumentId = documentId;
        Amount = amount;
        AllocatedAtUtc = allocatedAtUtc;
    }
}
