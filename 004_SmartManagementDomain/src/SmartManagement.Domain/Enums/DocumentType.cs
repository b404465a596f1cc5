/*
 * Lists the document kinds; Quotation is 0 and is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum DocumentType
{
    Quotation,
    CustomerOrder,
    GoodDelivery,
    CustomerInvoice,
    CustomerCreditNote,
    SupplierOrder,
    GoodReceipt,
    SupplierInvoice,
    SupplierCreditNote
}
