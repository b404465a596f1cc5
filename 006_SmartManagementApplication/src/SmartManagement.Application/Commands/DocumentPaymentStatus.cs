using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Commands;

internal static class DocumentPaymentStatus
{
    /// <summary>How much of this document is settled by credit notes.</summary>
    public static async Task<decimal> CreditedAsync(IDocumentRepository documents, CommercialDocument invoice, CancellationToken cancellationToken)
        => (await CreditedByInvoiceAsync(documents, invoice.ThirdId, cancellationToken)).GetValueOrDefault(invoice.Id);

    public static async Task<IReadOnlyDictionary<Guid, decimal>> CreditedByInvoiceAsync(IDocumentRepository documents, Guid thirdId, CancellationToken cancellationToken)
    {
        // Both credit note types for the third are read. Drafts, cancelled notes and notes without
        // a parent never reduce an invoice.
        var credits = (await documents.ListByTypeAndThirdAsync([DocumentType.CustomerCreditNote, DocumentType.SupplierCreditNote], thirdId, cancellationToken))
            .Where(credit => credit.Status is not (DocumentStatus.Draft or DocumentStatus.Cancelled) && credit.ParentId is not null);

        // Several credit notes on one invoice add up: net amounts of 100 and 50 give 150.
        return credits.GroupBy(credit => credit.ParentId!.Value).ToDictionary(group => group.Key, group => group.Sum(credit => credit.Totals.NetToPay));
    }

    /// <summary>Recomputes the settlement of each document from its recorded payments, then
    /// lets the document work out its own status — so removing a payment puts a paid invoice
    /// back in the unpaid list.</summary>
    public static async Task RefreshAsync(IDocumentRepository documents, IPaymentRepository payments, IEnumerable<Guid> documentIds, CancellationToken cancellationToken)
    {
        // Distinct keeps a document that is listed twice from being loaded and settled twice.
        foreach (var documentId in documentIds.Distinct())
        {
            var document = await documents.GetByIdAsync(documentId, cancellationToken);
            if (document is null)
            {
                continue;
            }

            var before = document.Status;
            var paid = (await payments.ListDocumentPaymentsAsync(documentId, cancellationToken)).Sum(p => p.Amount);
            document.ApplyPaidAmount(paid, await CreditedAsync(documents, document, cancellationToken));

            // The document is written only when its status actually moved.
            if (document.Status != before)
            {
                await documents.SaveAsync(document, cancellationToken);
            }
        }
    }

    /// <summary>A receipt settles a sales invoice, a disbursement settles a purchase invoice.
    /// This is what keeps a supplier payout off the customer ledger (and the reverse).</summary>
    public static bool Matches(PaymentType paymentType, DocumentType documentType)
        => (paymentType is PaymentType.CustomerPayment or PaymentType.CustomerRefund) == (DocumentTypeRules.Side(documentType) is ThirdType.Customer);
}
