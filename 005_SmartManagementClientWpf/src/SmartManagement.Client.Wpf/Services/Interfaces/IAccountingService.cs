using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the accounting use cases (accounting export, VAT deductions).</summary>
public interface IAccountingService
{
    Task<AccountingExportDto> GetExportAsync(GetAccountingExportQuery query, CancellationToken cancellationToken = default);

    Task<VatDeductionStatementDto> GetVatDeductionsAsync(GetVatDeductionsQuery query, CancellationToken cancellationToken = default);
}
