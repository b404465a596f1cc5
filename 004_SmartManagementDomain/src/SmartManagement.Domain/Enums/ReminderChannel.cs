namespace SmartManagement.Domain.Enums;

/// <summary>Nature d'un suivi de relance.</summary>
public enum ReminderChannel
{
    /// <summary>Relance envoyée par courriel.</summary>
    Email,
    /// <summary>Lettre de relance imprimée (et postée).</summary>
    Letter
}
