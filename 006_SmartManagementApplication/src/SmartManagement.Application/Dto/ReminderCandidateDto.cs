using System.Collections.Generic;

namespace SmartManagement.Application.Dto;

/// <summary>
/// Payment-reminder candidate for the "Send payment reminders" card: a customer with overdue invoices,
/// the overdue total, the longest delay in days, the last reminder sent, the suggested reminder level,
/// whether a reminder was sent recently (<see cref="ReminderCandidateDto.RemindedRecently"/>), and the invoices concerned.
/// </summary>
public sealed record ReminderCandidateDto(
  System.Guid ThirdId,
  string ThirdCode,
  string ThirdName,
  string? Email,
  decimal OverdueAmount,
  int MaxDaysOverdue,
  System.DateOnly? LastReminderDate,
  int? LastReminderLevel,
  int SuggestedLevel,
  bool RemindedRecently,
  IReadOnlyList<ReminderInvoiceDto> Invoices);
