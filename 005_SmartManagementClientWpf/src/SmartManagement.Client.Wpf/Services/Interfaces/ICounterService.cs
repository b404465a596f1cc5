/*
 * Declares two cancellable cash-desk calls: one fetches a CounterLookupsDto, and one records a
 * sale from a command and returns a CounterSaleDto.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the cash-desk use cases.</summary>
public interface ICounterService
{
    Task<CounterLookupsDto> GetLookupsAsync(CancellationToken cancellationToken = default);

    Task<CounterSaleDto> RecordSaleAsync(RecordCounterSaleCommand command, CancellationToken cancellationToken = default);
}
