/*
 * Groups the Parameters page's reference data by kind: generic items chosen by a type string,
 * payment terms, payment methods, warehouses, numbering prefixes, commission rates and promotions.
 * Most kinds follow the same trio: a Get returning the list, a Save taking a command and returning
 * the saved item, and a Delete by Guid. Numbering settings have no delete. Commission rates and
 * promotions are read as one aggregate DTO rather than a list.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the reference-data use cases (Parameters page).</summary>
public interface IParametersService
{
    /// <summary>
    /// The type string selects which generic reference list is read.
    /// </summary>
    Task<IReadOnlyList<ReferenceDataItemDto>> GetItemsAsync(string type, CancellationToken cancellationToken = default);

    Task<ReferenceDataItemDto> SaveItemAsync(SaveReferenceDataItemCommand command, CancellationToken cancellationToken = default);

    Task DeleteItemAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken cancellationToken = default);

    Task<PaymentTermDto> SavePaymentTermAsync(SavePaymentTermCommand command, CancellationToken cancellationToken = default);

    Task DeletePaymentTermAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default);

    Task<PaymentMethodDto> SavePaymentMethodAsync(SavePaymentMethodCommand command, CancellationToken cancellationToken = default);

    Task DeletePaymentMethodAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken cancellationToken = default);

    Task<WarehouseDto> SaveWarehouseAsync(SaveWarehouseCommand command, CancellationToken cancellationToken = default);

    Task DeleteWarehouseAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NumberingSettingDto>> GetNumberingSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the prefix is saved through this call.
    /// </summary>
    Task<NumberingSettingDto> SaveNumberingPrefixAsync(SaveNumberingPrefixCommand command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one aggregate CommissionRatesDto, while a save returns a single CommissionRateDto.
    /// </summary>
    Task<CommissionRatesDto> GetCommissionRatesAsync(CancellationToken cancellationToken = default);

    Task<CommissionRateDto> SaveCommissionRateAsync(SaveCommissionRateCommand command, CancellationToken cancellationToken = default);

    Task DeleteCommissionRateAsync(Guid id, CancellationToken cancellationToken = default);

    Task<PromotionsDto> GetPromotionsAsync(CancellationToken cancellationToken = default);

    Task<PromotionDto> SavePromotionAsync(SavePromotionCommand command, CancellationToken cancellationToken = default);

    Task DeletePromotionAsync(Guid id, CancellationToken cancellationToken = default);
}
