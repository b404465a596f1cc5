using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Queries;

/// <summary>
/// Builds the commissions-by-salesperson listing: each invoiced line credits its
/// commercial at the rate of the scale, and a receipt splits that revenue onto its
/// lines in proportion of what it collected.
/// </summary>
public sealed record GetCommissionsReportQuery(ReportFilter Filter);

/// <summary>Handler for <see cref="GetCommissionsReportQuery" />.</summary>
public sealed class GetCommissionsReportQueryHandler(IReportRepository reports, ICommissionRateRepository rates)
    : IHandler<GetCommissionsReportQuery, IReadOnlyList<CommissionReportRowDto>>
{
    public async Task<IReadOnlyList<CommissionReportRowDto>> HandleAsync(GetCommissionsReportQuery query, CancellationToken cancellationToken = default)
    {
        var scale = await rates.ListAsync(cancellationToken);
        if (scale.Count == 0)
        {
            return [];
        }

        var filter = query.Filter with { Side = ThirdType.Customer };
        var lines = await reports.GetDocumentLinesAsync(filter, DocumentLinesReportSource.Invoiced, cancellationToken);

        // Credit notes and documents with nothing to pay count in full; any other
        // document counts in proportion of what it collected, capped between 0 and 1.
        var invoices = await reports.GetInvoicesAsync(filter with { ProductId = null }, InvoicesReportScope.Invoicing, cancellationToken);
        var paidRatioOf = invoices.ToDictionary(
            i => i.DocumentId,
            i => DocumentTypeRules.IsCreditNote(i.DocumentType) || i.NetToPay == 0m
                ? 1m
                : Math.Clamp(i.PaidAmount / i.NetToPay, 0m, 1m));

        var rows = new List<CommissionReportRowDto>();
        foreach (var line in lines)
        {
            if (line.CommercialId is not { } commercialId)
            {
                continue;
            }

            if (CommissionRate.Resolve(scale, commercialId, line.FamilyId) is not { } rate)
            {
                continue;
            }

            var commission = Round(line.WithoutTaxAmount * rate / 100m);
            var paidRatio = paidRatioOf.GetValueOrDefault(line.DocumentId, 0m);
            rows.Add(new CommissionReportRowDto(
                line.DocumentId,
                line.DocumentType,
                line.Number,
                line.Date,
                line.ThirdName,
                commercialId,
                line.CommercialName,
                line.ProductCode,
                line.Designation,
                line.FamilyName,
                line.WithoutTaxAmount,
                rate,
                commission,
                Math.Round(paidRatio, 4),
                Round(commission * paidRatio)));
        }

        return rows;
    }

    private static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
