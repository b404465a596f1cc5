namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>How bad an alert is, mirrored into its accent stripe and icon.</summary>
public enum DashboardAlertLevel
{
    /// <summary>Something for information only.</summary>
    Information,

    /// <summary>Needs follow-up.</summary>
    Warning,

    /// <summary>Needs immediate attention.</summary>
    Danger
}
