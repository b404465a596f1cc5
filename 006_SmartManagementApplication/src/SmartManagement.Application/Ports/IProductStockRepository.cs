/*
 * Port that saves a product together with its quantities per warehouse in one call.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IProductStockRepository
{
    Task SaveAsync(Product product, IReadOnlyList<ProductWarehouseQuantity> quantities, CancellationToken cancellationToken = default);
}
