/*
 * Manages reference data, payment terms, payment methods, warehouses, numbering settings,
 * commission rates and promotions on the server. Most categories follow the same pattern: a GET
 * for the collection, a POST of a save command that returns the stored item, and a DELETE by id.
 * Every delete goes through the private DeleteAsync, so DeleteIfExistsAsync decides in one place
 * how a missing resource is handled. Numbering settings have no delete, and commission rates and
 * promotions are fetched as a single wrapper DTO rather than as a list.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="IParametersService"/> consommé depuis une instance distante : seul
/// l'expéditeur de requêtes change.
/// </summary>
internal class RemoteParametersService(HttpClient httpClient) : IParametersService
{
    /// <summary>
    /// EscapeDataString percent-encodes the type so it cannot break the query string; for example,
    /// "a b&amp;c" becomes "a%20b%26c". A null type throws ArgumentNullException before any request
    /// is sent. The call is awaited so the List can be returned as IReadOnlyList.
    /// </summary>
    public async Task<IReadOnlyList<ReferenceDataItemDto>> GetItemsAsync(string type, CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<ReferenceDataItemDto>>($"api/reference-data?type={Uri.EscapeDataString(type)}", cancellationToken);

    /// <summary>
    /// Unlike the deletes, no id is put in the URL; the command is posted as the whole request.
    /// </summary>
    public Task<ReferenceDataItemDto> SaveItemAsync(SaveReferenceDataItemCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SaveReferenceDataItemCommand, ReferenceDataItemDto>("api/reference-data", command, cancellationToken);

    /// <summary>
    /// Goes through the private helper, like every other delete in this class.
    /// </summary>
    public Task DeleteItemAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/reference-data/{id}", cancellationToken);

    public async Task<IReadOnlyList<PaymentTermDto>> GetPaymentTermsAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<PaymentTermDto>>("api/payment-terms", cancellationToken);

    public Task<PaymentTermDto> SavePaymentTermAsync(SavePaymentTermCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SavePaymentTermCommand, PaymentTermDto>("api/payment-terms", command, cancellationToken);

    public Task DeletePaymentTermAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/payment-terms/{id}", cancellationToken);

    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<PaymentMethodDto>>("api/payment-methods", cancellationToken);

    public Task<PaymentMethodDto> SavePaymentMethodAsync(SavePaymentMethodCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SavePaymentMethodCommand, PaymentMethodDto>("api/payment-methods", command, cancellationToken);

    public Task DeletePaymentMethodAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/payment-methods/{id}", cancellationToken);

    public async Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<WarehouseDto>>("api/warehouses", cancellationToken);

    public Task<WarehouseDto> SaveWarehouseAsync(SaveWarehouseCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SaveWarehouseCommand, WarehouseDto>("api/warehouses", command, cancellationToken);

    public Task DeleteWarehouseAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/warehouses/{id}", cancellationToken);

    public async Task<IReadOnlyList<NumberingSettingDto>> GetNumberingSettingsAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetAsync<List<NumberingSettingDto>>("api/numbering-settings", cancellationToken);

    /// <summary>
    /// Only a prefix is saved here, posted to the same route that lists the settings.
    /// </summary>
    public Task<NumberingSettingDto> SaveNumberingPrefixAsync(SaveNumberingPrefixCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SaveNumberingPrefixCommand, NumberingSettingDto>("api/numbering-settings", command, cancellationToken);

    /// <summary>
    /// Returns one CommissionRatesDto for the whole route rather than a list; promotions work the
    /// same way.
    /// </summary>
    public Task<CommissionRatesDto> GetCommissionRatesAsync(CancellationToken cancellationToken = default)
        => httpClient.GetAsync<CommissionRatesDto>("api/commission-rates", cancellationToken);

    public Task<CommissionRateDto> SaveCommissionRateAsync(SaveCommissionRateCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SaveCommissionRateCommand, CommissionRateDto>("api/commission-rates", command, cancellationToken);

    public Task DeleteCommissionRateAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/commission-rates/{id}", cancellationToken);

    public Task<PromotionsDto> GetPromotionsAsync(CancellationToken cancellationToken = default)
        => httpClient.GetAsync<PromotionsDto>("api/promotions", cancellationToken);

    public Task<PromotionDto> SavePromotionAsync(SavePromotionCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<SavePromotionCommand, PromotionDto>("api/promotions", command, cancellationToken);

    public Task DeletePromotionAsync(Guid id, CancellationToken cancellationToken = default)
        => DeleteAsync($"api/promotions/{id}", cancellationToken);

    /// <summary>
    /// The single path for every delete in this class, so a change to how a 404 or an error is
    /// handled here applies to all categories at once.
    /// </summary>
    private Task DeleteAsync(string requestUri, CancellationToken cancellationToken)
        => httpClient.DeleteIfExistsAsync(requestUri, cancellationToken);
}
