/*
 * Keeps the list of toasts that the UI binds to through a read-only wrapper and drives each
 * toast's lifetime with dispatcher timers. Show adds a notification and starts its countdown. When
 * the countdown ticks, Dismiss marks the toast as closing and removes it after a 400 ms fade.
 * Pause and Resume stop the timer and later restart it with the time that was left. Collection
 * changes go through OnUiThread, so calls from background tasks reach the dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

using Application = System.Windows.Application;

namespace SmartManagement.Client.Wpf.Services.Notifications;

internal sealed class NotificationService : INotificationService
{
    private const int MaxVisible = 5;
    private static readonly TimeSpan FadeOutDuration = TimeSpan.FromMilliseconds(400);

    private readonly ObservableCollection<Notification> _notifications = [];

    public NotificationService()
    {
        Notifications = new ReadOnlyObservableCollection<Notification>(_notifications);
    }

    public ReadOnlyObservableCollection<Notification> Notifications { get; }

    public void Success(string message, string? title = null, TimeSpan? duration = null) =>
        Show(NotificationType.Success, message, title, duration);

    public void Information(string message, string? title = null, TimeSpan? duration = null) =>
        Show(NotificationType.Information, message, title, duration);

    public void Warning(string message, string? title = null, TimeSpan? duration = null) =>
        Show(NotificationType.Warning, message, title, duration);

    public void Error(string message, string? title = null, TimeSpan? duration = null) =>
        Show(NotificationType.Error, message, title, duration);

    public void Show(NotificationType type, string message, string? title = null, TimeSpan? duration = null)
    {
        OnUiThread(() =>
        {
            var notification = new Notification(
                type,
                title ?? DefaultTitle(type),
                message,
                duration ?? DefaultDuration(type));

            // Closing toasts are not counted, so with five showing the oldest one is dismissed and
            // sits beside the new one during its fade. The loop ends because Dismiss, called here
            // on the UI thread, sets IsClosing at once.
            while (_notifications.Count(n => !n.IsClosing) >= MaxVisible)
                Dismiss(_notifications.First(n => !n.IsClosing));

            _notifications.Add(notification);
            StartTimer(notification, notification.Duration);
        });
    }

    public void Dismiss(Notification notification)
    {
        OnUiThread(() =>
        {
            // Guards against a second dismissal, such as a timer tick after a manual close, which
            // would otherwise start another removal timer.
            if (notification.IsClosing || !_notifications.Contains(notification))
                return;

            notification.Timer?.Stop();
            notification.IsClosing = true;

            // The item stays in the collection while IsClosing drives the fade-out, and then this
            // timer removes it and stops itself.
            var removal = new DispatcherTimer { Interval = FadeOutDuration };
            removal.Tick += (_, _) =>
            {
                removal.Stop();
                _notifications.Remove(notification);
            };
            removal.Start();
        });
    }

    public void Pause(Notification notification)
    {
        if (notification.Timer is not { IsEnabled: true })
            return;

        notification.Timer.Stop();
        // Example: a 5 s toast paused after 2 s keeps 3 s in Remaining.
        notification.Remaining -= DateTime.UtcNow - notification.StartedAt;
    }

    public void Resume(Notification notification)
    {
        if (notification.IsClosing || notification.Timer is null or { IsEnabled: true })
            return;

        // A toast with little time left gets at least 1.5 s, so one paused with 0.4 s remaining
        // resumes with 1.5 s.
        StartTimer(notification, notification.Remaining < TimeSpan.FromSeconds(1.5)
            ? TimeSpan.FromSeconds(1.5)
            : notification.Remaining);
    }

    private void StartTimer(Notification notification, TimeSpan duration)
    {
        notification.Timer?.Stop();
        notification.Remaining = duration;
        notification.StartedAt = DateTime.UtcNow;
        notification.Timer = new DispatcherTimer { Interval = duration };
        // DispatcherTimer repeats, but its first tick calls Dismiss, which stops it.
        notification.Timer.Tick += (_, _) => Dismiss(notification);
        notification.Timer.Start();
    }

    /// <summary>
    /// Error and any other type fall to the longest default, 8 s.
    /// </summary>
    private static TimeSpan DefaultDuration(NotificationType type) => type switch
    {
        NotificationType.Success => TimeSpan.FromSeconds(4),
        NotificationType.Information => TimeSpan.FromSeconds(5),
        NotificationType.Warning => TimeSpan.FromSeconds(6),
        _ => TimeSpan.FromSeconds(8)
    };

    private static string DefaultTitle(NotificationType type) => type switch
    {
        NotificationType.Success => "Succès",
        NotificationType.Information => "Information",
        NotificationType.Warning => "Attention",
        _ => "Erreur"
    };

    /// <summary>
    /// Runs the work on the UI thread: a notification comes from wherever an
    /// operation finishes, including a Task running off the dispatcher.
    /// </summary>
    private static void OnUiThread(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running Application the work runs on the caller's thread. Otherwise BeginInvoke
        // queues it, so Show can return before the toast is added.
        if (dispatcher is null || dispatcher.CheckAccess())
            action();
        else
            dispatcher.BeginInvoke(action);
    }
}
