/*
 * Implements the counter service by forwarding each call to the server. Lookups come from a GET on
 * api/counter/lookups, and a sale is recorded by posting the command to api/counter/sales; each
 * method returns the DTO the typed helper deserializes.
 */
using System.Net.Http;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Extensions;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.Services.Remote;

/// <summary>
/// <see cref="ICounterService"/> consommé depuis une instance distante.
/// </summary>
internal sealed class RemoteCounterService(HttpClient httpClient) : ICounterService
{
    public Task<CounterLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default)
        => httpClient.GetAsync<CounterLookupsDto>("api/counter/lookups", cancellationToken);

    public Task<CounterSaleDto> RecordSaleAsync(RecordCounterSaleCommand command, CancellationToken cancellationToken = default)
        => httpClient.PostAsync<RecordCounterSaleCommand, CounterSaleDto>("api/counter/sales", command, cancellationToken);
}
