/*
 * Serves the parameter screens in-process for reference data items, payment terms, payment
 * methods, warehouses, numbering settings, commission rates and promotions. Each area gets list
 * and save methods and, for most, a delete method, and each is a one-line forwarding call into the
 * private Handle helper. Handle opens a dependency-injection scope per call, resolves the IHandler
 * registered for the exact input and result types, awaits it and then disposes the scope, so no
 * services or state carry over between calls.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>IParametersService implemented in-process — scope per call, handlers resolved from the
/// shared container. No EF / domain reference.</summary>
internal class LocalParametersService : IParametersService
{
    /// <summary>
    /// The only field, which each call uses to open its own scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public LocalParametersService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// The type string is placed into the query unchanged, and the handler decides which reference
    /// data list it selects.
    /// </summary>
    public Task<IReadOnlyList<ReferenceDataItemDto>> GetItemsAsync(string type, CancellationToken cancellationToken = default)
        => Handle<GetReferenceDataItemsQuery, IReadOnlyList<ReferenceDataItemDto>>(new GetReferenceDataItemsQuery(type), cancellationToken);

    /// <summary>
    /// Caller-built commands like this one are forwarded as given, with no checks or changes in
    /// this layer.
    /// </summary>
    public Task<ReferenceDataItemDto> SaveItemAsync(SaveReferenceDataItemCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveReferenceDataItemCommand, ReferenceDataItemDto>(command, cancellationToken);

    /// <summary>
    /// Delete methods here resolve handlers typed to return bool and discard that value, so the
    /// caller sees only completion or an exception.
    /// </summary>
    public Task DeleteItemAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteReferenceDataItemCommand, bool>(new DeleteReferenceDataItemCommand(id), cancellationToken);

    public Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken cancellationToken = default)
        => Handle<GetPaymentTermsQuery, IReadOnlyList<PaymentTermDto>>(new GetPaymentTermsQuery(), cancellationToken);

    public Task<PaymentTermDto> SavePaymentTermAsync(SavePaymentTermCommand command, CancellationToken cancellationToken = default)
        => Handle<SavePaymentTermCommand, PaymentTermDto>(command, cancellationToken);

    public Task DeletePaymentTermAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeletePaymentTermCommand, bool>(new DeletePaymentTermCommand(id), cancellationToken);

    public Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default)
        => Handle<GetPaymentMethodsQuery, IReadOnlyList<PaymentMethodDto>>(new GetPaymentMethodsQuery(), cancellationToken);

    public Task<PaymentMethodDto> SavePaymentMethodAsync(SavePaymentMethodCommand command, CancellationToken cancellationToken = default)
        => Handle<SavePaymentMethodCommand, PaymentMethodDto>(command, cancellationToken);

    public Task DeletePaymentMethodAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeletePaymentMethodCommand, bool>(new DeletePaymentMethodCommand(id), cancellationToken);

    public Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken cancellationToken = default)
        => Handle<GetWarehousesQuery, IReadOnlyList<WarehouseDto>>(new GetWarehousesQuery(), cancellationToken);

    public Task<WarehouseDto> SaveWarehouseAsync(SaveWarehouseCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveWarehouseCommand, WarehouseDto>(command, cancellationToken);

    public Task DeleteWarehouseAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteWarehouseCommand, bool>(new DeleteWarehouseCommand(id), cancellationToken);

    /// <summary>
    /// Numbering settings can be listed and have their prefix saved, but this service has no delete
    /// method for them.
    /// </summary>
    public Task<IReadOnlyList<NumberingSettingDto>> GetNumberingSettingsAsync(CancellationToken cancellationToken = default)
        => Handle<GetNumberingSettingsQuery, IReadOnlyList<NumberingSettingDto>>(new GetNumberingSettingsQuery(), cancellationToken);

    public Task<NumberingSettingDto> SaveNumberingPrefixAsync(SaveNumberingPrefixCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveNumberingPrefixCommand, NumberingSettingDto>(command, cancellationToken);

    /// <summary>
    /// Commission rates and promotions are read as single aggregate DTOs rather than lists, while
    /// save and delete still work on one rate or promotion at a time.
    /// </summary>
    public Task<CommissionRatesDto> GetCommissionRatesAsync(CancellationToken cancellationToken = default)
        => Handle<GetCommissionRatesQuery, CommissionRatesDto>(new GetCommissionRatesQuery(), cancellationToken);

    public Task<CommissionRateDto> SaveCommissionRateAsync(SaveCommissionRateCommand command, CancellationToken cancellationToken = default)
        => Handle<SaveCommissionRateCommand, CommissionRateDto>(command, cancellationToken);

    public Task DeleteCommissionRateAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeleteCommissionRateCommand, bool>(new DeleteCommissionRateCommand(id), cancellationToken);

    public Task<PromotionsDto> GetPromotionsAsync(CancellationToken cancellationToken = default)
        => Handle<GetPromotionsQuery, PromotionsDto>(new GetPromotionsQuery(), cancellationToken);

    public Task<PromotionDto> SavePromotionAsync(SavePromotionCommand command, CancellationToken cancellationToken = default)
        => Handle<SavePromotionCommand, PromotionDto>(command, cancellationToken);

    public Task DeletePromotionAsync(Guid id, CancellationToken cancellationToken = default)
        => Handle<DeletePromotionCommand, bool>(new DeletePromotionCommand(id), cancellationToken);

    /// <summary>
    /// Awaiting inside the using block is required, because the scope and everything it resolved
    /// for the handler are disposed only after the handler's task completes. A handler not
    /// registered for the TInput and TResult pair makes GetRequiredService throw
    /// InvalidOperationException.
    /// </summary>
    private async Task<TResult> Handle<TInput, TResult>(TInput input, CancellationToken cancellationToken) where TInput : class
    {
        using var scope = _scopeFactory.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IHandler<TInput, TResult>>().HandleAsync(input, cancellationToken);
    }
}
