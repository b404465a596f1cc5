/*
 * Enums choosing a document-lines report's source and an invoices report's scope.
 */
namespace SmartManagement.Application.Queries;

public enum DocumentLinesReportSource
{
    OrderBook,
    Invoiced,
}

public enum InvoicesReportScope
{
    Invoicing,
    Outstanding,
    WithholdingTax,
}
