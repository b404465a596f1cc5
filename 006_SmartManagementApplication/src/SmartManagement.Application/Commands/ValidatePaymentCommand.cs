/*
 * Command record that carries only the identifier of the payment to validate.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Mapping;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed record ValidatePaymentCommand(Guid PaymentId);
