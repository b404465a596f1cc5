using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>Facturas/documentos vigentes de un tercero con saldo pendiente (por cobrar).</summary>
public sealed record GetOpenItemsQuery(Guid ThirdId);

public sealed class GetOpenItemsQueryHandler : IHandler<GetOpenItemsQuery, IReadOnlyList<OpenItemDto>>
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IPaymentRepository _paymentRepository;
    private readonly ICompanyScopeProvider _companyScope;

    public GetOpenItemsQueryHandler(
        IDocumentRepository documentRepository,
        IPaymentRepository paymentRepository,
        ICompanyScopeProvider companyScope)
    {
        _documentRepository = documentRepository;
        _paymentRepository = paymentRepository;
        _companyScope = companyScope;
    }

    public async Task<IReadOnlyList<OpenItemDto>> HandleAsync(GetOpenItemsQuery query, CancellationToken cancellationToken = default)
    {
        // Documentos por cobrar (facturas y notas de venta) del tercero.
        var sales = new[] { DocumentType.CustomerInvoice };
        var invoices = await _documentRepository.ListByTypeAndThirdAsync(sales, query.ThirdId, cancellationToken);

        // Imputaciones de cobros (no anulados) de la empresa actual, por documento.
        var payments = await _paymentRepository.ListByThirdAsync(query.ThirdId, cancellationToken);
        var allocatedPerDoc = payments
            .Where(p => p.CompanyId == _companyScope.CurrentCompanyId && p.Status != PaymentStatus.Cancelled)
            .SelectMany(p => p.Allocations)
            .GroupBy(a => a.DocumentId)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));

        // Notas de crédito que compensaron cada factura (saldo ya cancelado por devolución/nota de crédito).
        var creditedPerInvoice = await DocumentPaymentStatus.CreditedByInvoiceAsync(_documentRepository, query.ThirdId, cancellationToken);

        var items = new List<OpenItemDto>();
        foreach (var doc in invoices)
        {
            if (doc.CompanyId != _companyScope.CurrentCompanyId || !doc.CanReceivePayments)
            {
                continue;
            }

            var total = doc.Totals.NetToPay;
            var settled = (allocatedPerDoc.TryGetValue(doc.Id, out var paid) ? paid : 0m)
                        + creditedPerInvoice.GetValueOrDefault(doc.Id);
            var pending = total - settled;
            if (pending <= 0)
            {
                continue; // pagado del todo → ya no es un pendiente de cobro
            }

            items.Add(new OpenItemDto(doc.Id, doc.Number, doc.Type.ToString(), doc.Date, doc.ThirdId, total, settled, pending));
        }

        return items.AsReadOnly();
    }
}
