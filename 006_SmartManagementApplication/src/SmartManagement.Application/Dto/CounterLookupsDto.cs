/*
 * Bundles payment-method lookup items with one DocumentThirdDto for the counter customer.
 */
namespace SmartManagement.Application.Dto;

public sealed record CounterLookupsDto(
    IReadOnlyList<LookupItemDto> PaymentMethods,
    DocumentThirdDto CounterCustomer);
