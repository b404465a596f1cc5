/*
 * Exception that the domain rules throw, carrying only a message.
 */
namespace SmartManagement.Domain.Exceptions;

public sealed class DomainException(string message) : Exception(message);
