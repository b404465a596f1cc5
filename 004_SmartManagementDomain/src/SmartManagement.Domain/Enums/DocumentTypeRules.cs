using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Enums;

/// <summary>
/// Inherent behaviour of each document type: which side it belongs to, which
/// sibling transfers and statuses apply, and whether it is a fiscal document.
/// </summary>
public static class DocumentTypeRules
{
    /// <summary>The side a document type belongs to.</summary>
    public static ThirdType Side(this DocumentType type) => type switch
    {
        DocumentType.Quotation
            or DocumentType.CustomerOrder
            or DocumentType.GoodDelivery
            or DocumentType.CustomerInvoice
            or DocumentType.CustomerCreditNote => ThirdType.Customer,

        DocumentType.SupplierOrder
            or DocumentType.GoodReceipt
            or DocumentType.SupplierInvoice
            or DocumentType.SupplierCreditNote => ThirdType.Supplier,

        _ => throw new DomainException($"Unknown document type '{type}'.")
    };

    /// <summary>The document types that belong to a side.</summary>
    public static IReadOnlyList<DocumentType> OfSide(ThirdType side) =>
        [.. Enum.GetValues<DocumentType>().Where(t => t.Side() == side)];

    public static bool IsInvoice(this DocumentType type) =>
        type is DocumentType.CustomerInvoice or DocumentType.SupplierInvoice;

    public static bool IsCreditNote(this DocumentType type) =>
        type is DocumentType.CustomerCreditNote or DocumentType.SupplierCreditNote;

    /// <summary>Fiscal documents are invoices and credit notes.</summary>
    public static bool IsFiscal(this DocumentType type) => type.IsInvoice() || type.IsCreditNote();

    /// <summary>Documents whose lines carry tax and surcharge codes.</summary>
    public static bool HasTaxesAndCharges(this DocumentType type) => type.IsFiscal();

    /// <summary>Documents that can have files attached.</summary>
    public static bool AllowsAttachments(this DocumentType type) => type is
        DocumentType.CustomerOrder or DocumentType.CustomerInvoice
        or DocumentType.SupplierOrder or DocumentType.SupplierInvoice;

    /// <summary>The numbering series used for this document type.</summary>
    public static NumberingType NumberingType(this DocumentType type) => type switch
    {
        DocumentType.Quotation => Enums.NumberingType.Quotation,
        DocumentType.CustomerOrder => Enums.NumberingType.CustomerOrder,
        DocumentType.GoodDelivery => Enums.NumberingType.GoodDelivery,
        DocumentType.CustomerInvoice => Enums.NumberingType.CustomerInvoice,
        DocumentType.CustomerCreditNote => Enums.NumberingType.CustomerCreditNote,
        DocumentType.SupplierOrder => Enums.NumberingType.SupplierOrder,
        DocumentType.GoodReceipt => Enums.NumberingType.GoodReceipt,
        DocumentType.SupplierInvoice => Enums.NumberingType.SupplierInvoice,
        DocumentType.SupplierCreditNote => Enums.NumberingType.SupplierCreditNote,
        _ => throw new DomainException($"Unknown document type '{type}'.")
    };

    /// <summary>The default numbering prefix for this document type.</summary>
    public static string DefaultPrefix(this DocumentType type) => type switch
    {
        DocumentType.Quotation => "DEV",
        DocumentType.CustomerOrder => "BC",
        DocumentType.GoodDelivery => "BL",
        DocumentType.CustomerInvoice => "FA",
        DocumentType.CustomerCreditNote => "AV",
        DocumentType.SupplierOrder => "BCF",
        DocumentType.GoodReceipt => "BR",
        DocumentType.SupplierInvoice => "FAF",
        DocumentType.SupplierCreditNote => "AVF",
        _ => throw new DomainException($"Unknown document type '{type}'.")
    };

    /// <summary>The document types a document can directly be transferred to.</summary>
    public static IReadOnlyList<DocumentType> TransferTargets(this DocumentType type) => type switch
    {
        DocumentType.Quotation => [DocumentType.CustomerOrder, DocumentType.GoodDelivery, DocumentType.CustomerInvoice],
        DocumentType.CustomerOrder => [DocumentType.GoodDelivery, DocumentType.CustomerInvoice],
        DocumentType.GoodDelivery => [DocumentType.CustomerInvoice],
        DocumentType.CustomerInvoice => [DocumentType.CustomerCreditNote],
        DocumentType.SupplierOrder => [DocumentType.GoodReceipt, DocumentType.SupplierInvoice],
        DocumentType.GoodReceipt => [DocumentType.SupplierInvoice],
        DocumentType.SupplierInvoice => [DocumentType.SupplierCreditNote],
        _ => []
    };

    /// <summary>
    /// Whether a document at a given status can be transferred to the target
    /// type: drafts cannot transfer, partially paid or paid documents only
    /// transfer to a credit note, and an already transferred order can still
    /// transfer to a goods delivery or receipt.
    /// </summary>
    public static bool CanTransfer(this DocumentType type, DocumentStatus status, DocumentType target) =>
        type.TransferTargets().Contains(target) && status switch
        {
            DocumentStatus.Validated or DocumentStatus.Accepted => true,
            DocumentStatus.PartiallyPaid or DocumentStatus.Paid => target.IsCreditNote(),
            DocumentStatus.Transferred => type is DocumentType.CustomerOrder or DocumentType.SupplierOrder
                && target is DocumentType.GoodDelivery or DocumentType.GoodReceipt,
            _ => false
        };

    /// <summary>The lifecycle statuses available for a document type.</summary>
    public static IReadOnlyList<DocumentStatus> Statuses(this DocumentType type) => type switch
    {
        DocumentType.Quotation => [DocumentStatus.Draft, DocumentStatus.Validated, DocumentStatus.Accepted,
            DocumentStatus.Rejected, DocumentStatus.Transferred, DocumentStatus.Cancelled],
        DocumentType.CustomerInvoice or DocumentType.SupplierInvoice => [DocumentStatus.Draft, DocumentStatus.Validated,
            DocumentStatus.PartiallyPaid, DocumentStatus.Paid, DocumentStatus.PaidByCredit, DocumentStatus.Refunded, DocumentStatus.Cancelled],
        DocumentType.CustomerCreditNote or DocumentType.SupplierCreditNote => [DocumentStatus.Draft,
            DocumentStatus.Validated, DocumentStatus.Paid, DocumentStatus.Cancelled],
        _ => [DocumentStatus.Draft, DocumentStatus.Validated, DocumentStatus.Transferred, DocumentStatus.Cancelled]
    };
}
