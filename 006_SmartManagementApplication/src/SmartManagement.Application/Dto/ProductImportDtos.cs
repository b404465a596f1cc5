/*
 * Immutable records for a product import: a batch of new reference data, products and opening
 * stocks sharing one date and reference, a snapshot of existing data, and per-row and overall
 * results.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;
public sealed record ProductImportBatch(IReadOnlyList<ReferenceDataItemDto> NewReferenceData,IReadOnlyList<Product> Products,IReadOnlyList<ProductOpeningStock> OpeningStocks,DateOnly Date,string Reference);
/// <summary>
/// Customers appear only as this id, code and name projection, while the snapshot's products and
/// warehouses are full domain entities.
/// </summary>
public sealed record ProductImportCustomerDto(Guid Id,string Code,string Name);
public sealed record ProductImportSnapshot(IReadOnlyList<Product> Products,IReadOnlyList<ReferenceDataItemDto> ReferenceData,IReadOnlyList<Warehouse> Warehouses,IReadOnlyList<ProductImportCustomerDto> Customers);
public sealed record ProductImportLineResultDto(int RowNumber,ProductImportAction Action,string ProductCode,string Designation,IReadOnlyList<string> Messages);
public sealed record ProductImportResultDto(bool Applied,int Created,int Updated,int Rejected,int StockEntries,IReadOnlyList<string> CreatedReferenceData,IReadOnlyList<ProductImportLineResultDto> Lines);
