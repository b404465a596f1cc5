/*
 * Immutable dashboard records: DashboardDto groups sales figures, pending quotations as document
 * rows and a low-stock summary, while the monthly figures record derives its margin from line
 * revenue minus cost amount, e.g. 1200 − 800 gives 400.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record DashboardDto(
    DashboardSalesDto Sales,
    IReadOnlyList<DashboardDocumentDto> PendingQuotations,
    DashboardLowStockDto LowStock);

public sealed record DashboardDocumentDto(
    Guid Id,
    DocumentType Type,
    DocumentStatus Status,
    string Number,
    DateOnly Date,
    string ThirdName,
    decimal WithoutTaxAmount);

/// <summary>
/// Count is a value of its own; the record does not compute it from Products.
/// </summary>
public sealed record DashboardLowStockDto(
    int Count,
    IReadOnlyList<DashboardLowStockProductDto> Products);

/// <summary>
/// Stock and MinimumStock are decimals, so fractional quantities are allowed.
/// </summary>
public sealed record DashboardLowStockProductDto(
    Guid Id,
    string Code,
    string Designation,
    decimal Stock,
    decimal MinimumStock);

/// Agrégats d'un mois pour les KPI du dashboard dirigeant.
public sealed record DashboardMonthFiguresDto(
    int Year,
    int Month,
    decimal Sales,
    decimal Purchases,
    int InvoiceCount,
    decimal LinesRevenue,
    decimal CostAmount,
    decimal Collected,
    decimal Disbursed)
{
    /// Marge : CA des lignes − coût.
    public decimal Margin => LinesRevenue - CostAmount;
}
