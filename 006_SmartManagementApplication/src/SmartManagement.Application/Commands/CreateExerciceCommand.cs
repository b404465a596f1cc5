namespace SmartManagement.Application.Commands;

/// <summary>Opens a financial exercice (optionally closing the current one and carrying pending documents).</summary>
public sealed record CreateExerciceCommand(
    string Label,
    DateTime StartDate,
    DateTime EndDate,
    bool CloseCurrent = false,
    bool CarryOverPending = false);
