/*
 * Immutable record with value equality that carries an invoice's identifier, number, dates,
 * overdue day count and two amounts.
 */
namespace SmartManagement.Application.Dto;

public sealed record ReminderInvoiceDto(
    Guid DocumentId,
    string Number,
    DateOnly Date,
    DateOnly DueDate,
    int DaysOverdue,
    decimal NetToPay,
    decimal RemainingAmount);
