using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the payment-settlement use cases.</summary>
public interface IPaymentService
{
    /// <summary>Open customer invoices / supplier bills of the third, oldest first.</summary>
    Task<IReadOnlyList<OpenItemDto>> GetOpenItemsAsync(Guid thirdId, CancellationToken cancellationToken = default);

    Task<PaymentDto> SettleAsync(SettleInvoicesCommand command, CancellationToken cancellationToken = default);
}
