/*
 * Immutable record for one entry in a document history, flagging the current one.
 */
using SmartManagement.Domain.Enums;

namespace SmartManagement.Application.Dto;

public sealed record DocumentHistoryItemDto(
    Guid Id,
    DocumentType Type,
    string Number,
    DateOnly Date,
    DocumentStatus Status,
    bool IsCurrent);
