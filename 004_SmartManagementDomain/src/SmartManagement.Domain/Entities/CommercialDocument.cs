using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Domain.Entities;

/// <summary>
/// A commercial document attached to a third party: quotation, order, delivery note,
/// invoice, credit note...
///
/// One class covers every type: the side (customer or supplier), the lifecycle and the
/// rules per type live in <see cref="DocumentTypeRules"/>.
///
/// Every mutation goes through a method and is only allowed while the document is a
/// draft; the totals are recomputed on each change of lines, taxes, charges or adjustments.
/// </summary>
public sealed class CommercialDocument : CompanyScopedAggregateRoot
{
    private readonly List<CommercialDocumentLine> _lines = new();
    private readonly List<DocumentTaxLine> _taxes = new();
    private readonly List<DocumentChargeLine> _charges = new();

    public DocumentType Type { get; private set; }
    public DocumentStatus Status { get; private set; }

    /// <summary>Official number of the document.</summary>
    public string Number { get; private set; } = null!;

    /// <summary>Reference provided by the third party or the company.</summary>
    public string? Reference { get; private set; }

    public DateOnly Date { get; private set; }
    public Guid ThirdId { get; private set; }
    public Guid ExerciceId { get; private set; }

    /// <summary>Source document when the document was transferred (order from a quotation...).</summary>
    public Guid? ParentId { get; private set; }

    /// <summary>
    /// Additional sources: an invoice grouping several deliveries has one source per grouped
    /// delivery. Empty for a regular transfer, which uses <see cref="ParentId"/>.
    /// </summary>
    public IReadOnlyList<Guid> SourceIds { get; private set; } = Array.Empty<Guid>();

    /// <summary>
    /// All source documents — <see cref="ParentId"/> or <see cref="SourceIds"/> —
    /// so a transfer from one source is traceable. Empty when created from scratch.
    /// </summary>
    public IEnumerable<Guid> OriginIds => ParentId is { } parent ? [parent] : SourceIds;

    public Guid? CommercialId { get; private set; }
    public Guid? ConditionId { get; private set; }
    public Guid? ShippingModeId { get; private set; }
    public Guid? ProjectId { get; private set; }

    public string? Notes { get; private set; }

    /// <summary>Whether a credit note brings stock back in.</summary>
    public bool ReturnsStock { get; private set; }

    /// <summary>Global discount, in percent, applied to the lines.</summary>
    public decimal Discount { get; private set; }

    /// <summary>Withholding rate, in percent.</summary>
    public decimal RetentionRate { get; private set; }

    public DocumentTotals Totals { get; private set; } = DocumentTotals.Zero;

    public IReadOnlyList<CommercialDocumentLine> Lines => _lines.AsReadOnly();

    /// <summary>Taxes other than VAT — defined only for the types that have them.</summary>
    public IReadOnlyList<DocumentTaxLine> Taxes => _taxes.AsReadOnly();

    /// <summary>Other charges — defined only for the types that have them.</summary>
    public IReadOnlyList<DocumentChargeLine> Charges => _charges.AsReadOnly();

    public string Etag { get; private set; } = null!;

    public bool IsDraft => Status == DocumentStatus.Draft;

    private CommercialDocument() { }

    public CommercialDocument(
        Guid companyId,
        DocumentType type,
        string number,
        DateOnly date,
        Guid thirdId,
        Guid exerciceId)
        : base(companyId)
    {
        if (!Enum.IsDefined(type))
            throw new DomainException($"Unknown document type '{type}'.");
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("Document number is required.");

        Type = type;
        Number = number.Trim();
        // Status must be Draft before SetDate and SetThird run, since both call EnsureDraft.
        Status = DocumentStatus.Draft;
        // A credit note brings stock back in by default.
        ReturnsStock = type.IsCreditNote();

        SetDate(date, exerciceId);
        SetThird(thirdId);
    }

    /// <summary>Rehydration from storage.</summary>
    public CommercialDocument(
        Guid id,
        Guid companyId,
        DocumentType type,
        string number,
        DateOnly date,
        Guid thirdId,
        Guid exerciceId,
        Guid? parentId,
        string etag,
        IEnumerable<Guid>? sourceIds = null)
        : this(companyId, type, number, date, thirdId, exerciceId)
    {
        Id = id;
        ParentId = parentId;
        // The ids are copied into a new array, so later changes to the caller's sequence do not
        // reach SourceIds.
        SourceIds = Array.AsReadOnly(sourceIds?.ToArray() ?? Array.Empty<Guid>());
        Etag = etag;
    }

    /// <summary>
    /// Restores the state of a document loaded from storage: its status and its
    /// audit dates and authors.
    /// </summary>
    public void RestoreState(
        DocumentStatus status,
        DateTime createdAt,
        DateTime updatedAt,
        string? createdBy,
        string? updatedBy)
    {
        Status = status;
        CreatedAt = createdAt;
        UpdatedAt = updatedAt;
        CreatedBy = createdBy;
        UpdatedBy = updatedBy;
    }

    public void SetCreatedBy(string? userId) => SetAudit(userId);

    public void SetDate(DateOnly date, Guid exerciceId)
    {
        EnsureDraft();

        // The default DateOnly is treated as a missing date.
        if (date == default)
            throw new DomainException("Document date is required.");
        if (exerciceId == Guid.Empty)
            throw new DomainException("The document must belong to a fiscal year.");

        Date = date;
        ExerciceId = exerciceId;
        MarkUpdated(UpdatedBy);
    }

    public void SetThird(Guid thirdId)
    {
        EnsureDraft();

        if (thirdId == Guid.Empty)
            throw new DomainException(Type.Side() == ThirdType.Customer
                ? "A customer is required."
                : "A supplier is required.");

        ThirdId = thirdId;
        MarkUpdated(UpdatedBy);
    }

    public void SetDetails(
        string? reference,
        Guid? commercialId,
        Guid? conditionId,
        Guid? shippingModeId,
        Guid? projectId,
        string? notes)
    {
        EnsureDraft();

        Reference = Clean(reference);
        CommercialId = commercialId;
        ConditionId = conditionId;
        ShippingModeId = shippingModeId;
        ProjectId = projectId;
        Notes = Clean(notes);
        MarkUpdated(UpdatedBy);
    }

    public void SetReturnsStock(bool returnsStock)
    {
        EnsureDraft();

        // Only a credit note can return stock; for any other type the flag is forced to false.
        ReturnsStock = Type.IsCreditNote() && returnsStock;
        MarkUpdated(UpdatedBy);
    }

    public void SetAdjustments(decimal discount, decimal retentionRate)
    {
        EnsureDraft();

        // Both bounds are inclusive: 0 and 100 are accepted.
        if (discount is < 0 or > 100)
            throw new DomainException("The document discount must be between 0 and 100 %.");
        if (retentionRate is < 0 or > 100)
            throw new DomainException("The retention rate must be between 0 and 100 %.");

        Discount = discount;
        RetentionRate = retentionRate;

        Recompute();
    }

    /// <summary>Replaces the other taxes: a tax can apply to one article or to all of them.</summary>
    public void ReplaceTaxes(IEnumerable<DocumentTaxLine> taxes)
    {
        EnsureDraft();

        var list = taxes.ToList();
        if (list.Count > 0 && !Type.HasTaxesAndCharges())
            throw new DomainException($"A {Type} has no other taxes.");

        foreach (var tax in list)
        {
            if (tax.TaxTypeId == Guid.Empty || string.IsNullOrWhiteSpace(tax.Label))
                throw new DomainException("Each other tax needs a tax type.");
            if (tax.Rate < 0)
                throw new DomainException($"The rate of '{tax.Label}' cannot be negative.");

            // A tax without ProductId applies to all articles. One with a ProductId must match a
            // line present right now.
            if (tax.ProductId is { } productId && _lines.All(l => l.ProductId != productId))
                throw new DomainException($"The tax '{tax.Label}' applies to an article that is not on the document.");
        }

        _taxes.Clear();
        // Records are copied with `with`: a supplied id is kept and an empty one replaced by a new
        // id.
        _taxes.AddRange(list.Select(t => t with
        {
            Id = t.Id == Guid.Empty ? Guid.NewGuid() : t.Id,
            Label = t.Label.Trim()
        }));

        Recompute();
    }

    /// <summary>
    /// Replaces the other charges (shipping, packaging...), only on the types that have
    /// taxes and charges.
    /// </summary>
    public void ReplaceCharges(IEnumerable<DocumentChargeLine> charges)
    {
        EnsureDraft();

        var list = charges.ToList();
        if (list.Count > 0 && !Type.HasTaxesAndCharges())
            throw new DomainException($"A {Type} has no other charges.");

        foreach (var charge in list)
        {
            if (charge.ChargeTypeId == Guid.Empty || string.IsNullOrWhiteSpace(charge.Label))
                throw new DomainException("Each other charge needs a charge type.");
            if (charge.Rate < 0)
                throw new DomainException($"The rate of '{charge.Label}' cannot be negative.");
            // The amount is checked only when there is no rate. A rate-based amount is overwritten
            // by the recompute.
            if (!charge.Rate.HasValue && charge.Amount < 0)
                throw new DomainException($"The amount of '{charge.Label}' cannot be negative.");
            if (charge.VatRate < 0)
                throw new DomainException($"The VAT rate of '{charge.Label}' cannot be negative.");
        }

        _charges.Clear();
        _charges.AddRange(list.Select(c => c with
        {
            Id = c.Id == Guid.Empty ? Guid.NewGuid() : c.Id,
            Label = c.Label.Trim()
        }));

        Recompute();
    }

    public void ReplaceLines(IEnumerable<CommercialDocumentLine> lines)
    {
        EnsureDraft();

        var list = lines.ToList();
        foreach (var line in list)
        {
            if (line.ProductId == Guid.Empty)
                throw new DomainException("Each line must reference a product.");
            if (string.IsNullOrWhiteSpace(line.Designation))
                throw new DomainException("Each line needs a designation.");
            if (line.Quantity <= 0)
                throw new DomainException($"The quantity of '{line.Designation}' must be greater than zero.");
            if (line.UnitPrice < 0)
                throw new DomainException($"The unit price of '{line.Designation}' cannot be negative.");
            if (line.DiscountRate is < 0 or > 100)
                throw new DomainException($"The discount of '{line.Designation}' must be between 0 and 100 %.");
            if (line.VatRate < 0)
                throw new DomainException($"The VAT rate of '{line.Designation}' cannot be negative.");
        }

        _lines.Clear();
        _lines.AddRange(list.Select(l => l with
        {
            Id = l.Id == Guid.Empty ? Guid.NewGuid() : l.Id,
            Designation = l.Designation.Trim(),
            Reference = Clean(l.Reference)
        }));

        Recompute();
    }

    /// <summary>Draft → validated.</summary>
    public void Validate()
    {
        if (Status != DocumentStatus.Draft)
            throw new DomainException("Only a draft document can be validated.");
        if (_lines.Count == 0)
            throw new DomainException("A document without lines cannot be validated.");

        ChangeStatus(DocumentStatus.Validated);
    }

    /// <summary>
    /// Returns a validated, accepted or rejected document to the draft status so it can be
    /// corrected. Invoices and credit notes cannot go back.
    /// </summary>
    public void BackToDraft()
    {
        // The fiscal test comes before the status test, so invoices and credit notes get the
        // message that points to issuing a credit note.
        if (Type.IsFiscal())
            throw new DomainException("A validated invoice or credit note cannot go back to draft: issue a credit note.");
        if (Status is not (DocumentStatus.Validated or DocumentStatus.Accepted or DocumentStatus.Rejected))
            throw new DomainException("Only a validated document can go back to draft.");

        ChangeStatus(DocumentStatus.Draft);
    }

    public void Accept()
    {
        // Accept also works from Rejected, and Reject from Accepted, so a decision can be reversed
        // without returning to draft.
        if (Status is not (DocumentStatus.Validated or DocumentStatus.Rejected))
            throw new DomainException("Only a validated quotation can be accepted.");

        ChangeStatus(DocumentStatus.Accepted);
    }

    public void Reject()
    {
        if (Status is not (DocumentStatus.Validated or DocumentStatus.Accepted))
            throw new DomainException("Only a validated quotation can be rejected.");

        ChangeStatus(DocumentStatus.Rejected);
    }

    public void MarkPaid()
    {
        if (Status is not (DocumentStatus.Validated or DocumentStatus.PartiallyPaid))
            throw new DomainException("Only a validated invoice or credit note can be marked as paid.");

        ChangeStatus(DocumentStatus.Paid);
    }

    /// <summary>Whether payments can still reach this document: invoices not settled.</summary>
    public bool CanReceivePayments =>
        Type.IsInvoice() && Status is DocumentStatus.Validated or DocumentStatus.PartiallyPaid;

    /// <summary>
    /// Recomputes the payment status of an invoice or credit note from the amounts recorded:
    /// validated, partially paid (invoices only) or paid.
    ///
    /// On an invoice, credited amounts settle it like cash; once they alone cover
    /// <see cref="DocumentTotals.NetToPay"/>, the invoice is <see cref="DocumentStatus.PaidByCredit"/>.
    /// </summary>
    public void ApplyPaidAmount(decimal paidAmount, decimal creditedAmount = 0m)
    {
        if (!Type.IsFiscal())
            return;
        // Drafts, transferred and cancelled documents are left as they are, without an error, so
        // callers can apply amounts to any document.
        if (Status is not (DocumentStatus.Validated or DocumentStatus.PartiallyPaid or DocumentStatus.Paid or DocumentStatus.PaidByCredit or DocumentStatus.Refunded))
            return;
        // A refunded credit note keeps its status, while a refunded invoice is recomputed and can
        // leave Refunded.
        if (Status == DocumentStatus.Refunded && !Type.IsInvoice()) return;

        // Credited amounts count only on invoices; on a credit note they are ignored.
        var settled = paidAmount + (Type.IsInvoice() ? creditedAmount : 0m);
        // PaidByCredit is tested first and looks at credits alone. With NetToPay 1000: credited
        // 1000 gives PaidByCredit, but paid 400 plus credited 600 gives Paid. Nothing settled
        // gives Validated. A partly settled credit note stays Validated, since only invoices have
        // PartiallyPaid.
        var status = Type.IsInvoice() && creditedAmount > 0 && creditedAmount >= Totals.NetToPay
            ? DocumentStatus.PaidByCredit
            : settled <= 0
                ? DocumentStatus.Validated
                : settled < Totals.NetToPay
                    ? Type.IsInvoice() ? DocumentStatus.PartiallyPaid : DocumentStatus.Validated
                    : DocumentStatus.Paid;

        // Only a real change goes through ChangeStatus, so recomputing the same status neither
        // throws nor marks the document updated.
        if (status != Status)
            ChangeStatus(status);
    }

    public void Cancel()
    {
        if (Type.IsFiscal() && Status != DocumentStatus.Draft)
            throw new DomainException("A validated invoice or credit note cannot be cancelled: issue a credit note.");
        // Cancellation is allowed from Draft, Validated, Accepted or Rejected; fiscal types only
        // from Draft.
        if (Status is not (DocumentStatus.Draft or DocumentStatus.Validated) &&
            Status is not (DocumentStatus.Accepted or DocumentStatus.Rejected))
            throw new DomainException($"A document with status '{Status}' cannot be cancelled.");

        ChangeStatus(DocumentStatus.Cancelled);
    }

    /// <summary>Whether this document can be carried forward (order, delivery note, invoice...).</summary>
    public bool CanTransferTo(DocumentType target) =>
        Type.CanTransfer(Status, target);

    /// <summary>
    /// Carries this document forward as a new draft of the target type: order from a
    /// quotation, invoice from a delivery note... Lines, mentions and adjustments are
    /// carried forward; the source becomes "transferred".
    /// </summary>
    public CommercialDocument TransferTo(DocumentType target, string number, DateOnly date, Guid exerciceId)
    {
        // The type check comes first, so an impossible target gets its own message before the
        // status check.
        if (!Type.TransferTargets().Contains(target))
            throw new DomainException($"A {Type} cannot be transferred into a {target}.");
        if (!CanTransferTo(target))
            throw new DomainException($"A document with status '{Status}' cannot be transferred.");

        // ParentId is set after the constructor has validated the new document.
        var next = new CommercialDocument(CompanyId, target, number, date, ThirdId, exerciceId)
        {
            ParentId = Id
        };

        next.SetDetails(Reference, CommercialId, ConditionId, ShippingModeId, ProjectId, Notes);
        // Adjustments are set before the lines, so the recompute run by ReplaceLines already
        // applies the carried discount and retention.
        next.SetAdjustments(Discount, RetentionRate);
        // Clearing the Id makes ReplaceLines give each copied line a new id, so the source lines
        // stay distinct.
        next.ReplaceLines(_lines.Select(l => l with { Id = Guid.Empty, SourceDocumentId = null }));

        if (target.HasTaxesAndCharges())
        {
            // Taxes must be replaced after the lines, because a per-article tax is rejected unless
            // its product is already on the document.
            next.ReplaceTaxes(_taxes.Select(t => t with { Id = Guid.Empty }));
            next.ReplaceCharges(_charges.Select(c => c with { Id = Guid.Empty }));
        }

        // A credit note leaves the status of its source unchanged.
        if (!target.IsCreditNote())
            ChangeStatus(DocumentStatus.Transferred);

        return next;
    }

    /// <summary>Statuses of documents still in progress.</summary>
    public static IReadOnlyList<DocumentStatus> PendingStatuses { get; } =
    [
        DocumentStatus.Draft,
        DocumentStatus.Validated,
        DocumentStatus.Accepted,
        DocumentStatus.PartiallyPaid
    ];

    public bool IsPending => PendingStatuses.Contains(Status);

    /// <summary>
    /// Rolls this document over to a new financial year: the open exercice replaces the
    /// source one, and a draft dated before the target exercice is moved to its first day.
    /// Only pending documents are concerned.
    /// </summary>
    public void CarryOverTo(Exercice target, string? userId)
    {
        if (!IsPending)
            throw new DomainException($"A document with status '{Status}' is complete and cannot be carried over.");
        if (!target.IsOpen)
            throw new DomainException("Documents can only be carried over to an open exercice.");
        if (target.CompanyId != CompanyId)
            throw new DomainException("The exercice belongs to another company.");

        // No EnsureDraft here: pending documents that are not drafts are carried over too.
        ExerciceId = target.Id;

        var startDate = DateOnly.FromDateTime(target.StartDate);
        // Only drafts are moved to the first day. A validated document keeps its date even when it
        // falls before the exercice. The time of StartDate is dropped.
        if (IsDraft && Date < startDate)
            Date = startDate;

        MarkUpdated(userId);
    }

    private void ChangeStatus(DocumentStatus status)
    {
        // Every transition is checked against the statuses of the type, so calling Accept on an
        // invoice, for example, fails here.
        if (!Type.Statuses().Contains(status))
            throw new DomainException($"A {Type} cannot have the status '{status}'.");

        Status = status;
        MarkUpdated(UpdatedBy);
    }

    private void EnsureDraft()
    {
        if (Status != DocumentStatus.Draft)
            throw new DomainException("Only a draft document can be modified.");
    }

    private void Recompute()
    {
        // Every change to lines, taxes, charges or adjustments ends here, which keeps Totals and
        // the stored tax and charge amounts in step.
        Totals = DocumentTotals.Compute(_lines, Discount, _taxes, _charges, RetentionRate);

        // Charge amounts are derived from Totals.WithoutTaxAmount, so Totals must be computed
        // first.
        for (var i = 0; i < _taxes.Count; i++)
            _taxes[i] = _taxes[i] with { Amount = DocumentTotals.TaxAmount(_taxes[i], _lines, Discount) };
        for (var i = 0; i < _charges.Count; i++)
            _charges[i] = _charges[i] with { Amount = DocumentTotals.ChargeAmount(_charges[i], Totals.WithoutTaxAmount) };

        MarkUpdated(UpdatedBy);
    }

    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The rule behind <see cref="GroupIntoInvoice"/>, exposed so that callers can check a
    /// selection before grouping it.
    /// </summary>
    public static void EnsureCanGroup(IReadOnlyList<CommercialDocument> sources)
    {
        // Duplicate ids are rejected, so the same document cannot be grouped twice.
        if (sources.Count < 2 || sources.Select(s => s.Id).Distinct().Count() != sources.Count)
            throw new DomainException("Sélectionnez au moins deux pièces distinctes.");

        var first = sources[0];
        // Only the first type is checked here; the check below forces every other source to the
        // same type.
        if (first.Type is not (DocumentType.CustomerOrder or DocumentType.GoodDelivery or DocumentType.SupplierOrder or DocumentType.GoodReceipt))
            throw new DomainException("Le regroupement en facture est réservé aux commandes et aux bons de livraison ou de réception.");

        var invoiceType = first.Type.Side() == ThirdType.Customer
            ? DocumentType.CustomerInvoice
            : DocumentType.SupplierInvoice;

        if (sources.Any(s => s.CompanyId != first.CompanyId || s.ThirdId != first.ThirdId || s.Type != first.Type))
            throw new DomainException("Les pièces doivent appartenir au même dossier, au même tiers et être du même type.");
        if (sources.Any(s => !s.CanTransferTo(invoiceType)))
            throw new DomainException("Toutes les pièces doivent être validées et ne pas avoir déjà été transférées.");
        if (sources.Any(s =>
                s.Discount != first.Discount || s.RetentionRate != first.RetentionRate ||
                s.CommercialId != first.CommercialId || s.ConditionId != first.ConditionId ||
                s.ShippingModeId != first.ShippingModeId || s.ProjectId != first.ProjectId))
            throw new DomainException("Les remises globales, retenues, commerciaux, conditions de paiement, modes de livraison et projets doivent être identiques.");
    }

    /// <summary>
    /// Groups several source documents of the same third party into one invoice: lines are
    /// taken in document order, reference and notes carried forward only when identical,
    /// and each source becomes "transferred".
    /// </summary>
    public static CommercialDocument GroupIntoInvoice(
        IReadOnlyList<CommercialDocument> sources, string number, DateOnly date, Guid exerciceId)
    {
        EnsureCanGroup(sources);

        var first = sources[0];
        var invoiceType = first.Type.Side() == ThirdType.Customer
            ? DocumentType.CustomerInvoice
            : DocumentType.SupplierInvoice;

        var next = new CommercialDocument(first.CompanyId, invoiceType, number, date, first.ThirdId, exerciceId)
        {
            SourceIds = Array.AsReadOnly(sources.Select(s => s.Id).ToArray())
        };

        next.SetDetails(
            sources.Select(s => s.Reference).Distinct().Count() == 1 ? first.Reference : null,
            first.CommercialId, first.ConditionId, first.ShippingModeId, first.ProjectId,
            sources.Select(s => s.Notes).Distinct().Count() == 1 ? first.Notes : null);
        next.SetAdjustments(first.Discount, first.RetentionRate);

        next.ReplaceLines(sources.SelectMany(s => s.Lines.Select(l => l with
        {
            Id = Guid.Empty,
            SourceDocumentId = s.Id
        })));

        // Sources are marked only after the invoice is built. Every source already passed
        // CanTransferTo, so each can take this status.
        foreach (var source in sources)
            source.ChangeStatus(DocumentStatus.Transferred);

        return next;
    }

    /// <summary>
    /// Undoes a transfer on the source side: a quotation returns to accepted, any other
    /// document to validated.
    /// </summary>
    public void RevertTransfer()
    {
        if (Status is not (DocumentStatus.Transferred or DocumentStatus.Refunded))
            throw new DomainException("Only a transferred or refunded document can have its transfer undone.");

        // A quotation returns to Accepted, the status it must have had to be carried forward; any
        // other type returns to Validated.
        ChangeStatus(Type == DocumentType.Quotation ? DocumentStatus.Accepted : DocumentStatus.Validated);
    }
}
