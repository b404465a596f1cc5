/*
 * Request to close the exercice with this Id, with optional fields that open and shape the
 * following one.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;

namespace SmartManagement.Application.Commands;

public sealed record CloseExerciceCommand(
    Guid Id,
    bool CarryOverPending = false,
    string? NextLabel = null,
    DateTime? NextEndDate = null
) : ICommand<ExerciceChangeDto>;
