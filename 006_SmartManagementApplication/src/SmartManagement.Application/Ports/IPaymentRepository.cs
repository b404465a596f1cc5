using SmartManagement.Application.Dto;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Ports;

public interface IPaymentRepository
{
    Task<Payment?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Payment>> ListByThirdAsync(Guid thirdId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Payment>> ListByCompanyAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(Payment payment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enregistre le règlement et met à jour les documents qu'il solde, dans la
    /// même transaction pour ne jamais solder un document sans règlement.
    /// </summary>
    Task SaveSettlementAsync(Payment payment, IReadOnlyList<CommercialDocument> documents, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DocumentPaymentDto>> ListDocumentPaymentsAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AvailablePaymentDto>> ListAvailablePaymentsAsync(Guid thirdId, CancellationToken cancellationToken = default);
}
