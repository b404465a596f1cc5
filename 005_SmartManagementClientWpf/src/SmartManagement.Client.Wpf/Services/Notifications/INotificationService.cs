using System.Collections.ObjectModel;

namespace SmartManagement.Client.Wpf.Services.Notifications;

/// <summary>Shows transient notifications to the user.</summary>
public interface INotificationService
{
    /// <summary>The notifications currently displayed.</summary>
    ReadOnlyObservableCollection<Notification> Notifications { get; }

    void Show(NotificationType type, string message, string? title = null, TimeSpan? duration = null);

    void Success(string message, string? title = null, TimeSpan? duration = null);

    void Information(string message, string? title = null, TimeSpan? duration = null);

    void Warning(string message, string? title = null, TimeSpan? duration = null);

    void Error(string message, string? title = null, TimeSpan? duration = null);

    void Dismiss(Notification notification);

    void Pause(Notification notification);

    void Resume(Notification notification);
}

/// <summary>The severity of a notification. Also drives its look and how long it stays up.</summary>
public enum NotificationType
{
    Success,
    Information,
    Warning,
    Error
}
