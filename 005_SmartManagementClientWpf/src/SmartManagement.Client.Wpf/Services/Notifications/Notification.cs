/*
 * Carries one toast's fixed type, title, message and display time, plus the timer bookkeeping that
 * NotificationService sets through internal members. Only IsClosing raises PropertyChanged, which
 * lets a bound view know when to start its fade-out.
 */
using System.ComponentModel;
using System.Windows.Threading;

namespace SmartManagement.Client.Wpf.Services.Notifications;

public sealed class Notification : INotifyPropertyChanged
{
    private bool _isClosing;

    internal Notification(NotificationType type, string title, string message, TimeSpan duration)
    {
        Type = type;
        Title = title;
        Message = message;
        Duration = duration;
    }

    public NotificationType Type { get; }

    public string Title { get; }

    public string Message { get; }

    public TimeSpan Duration { get; }

    public bool IsClosing
    {
        get => _isClosing;
        internal set
        {
            _isClosing = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsClosing)));
        }
    }

    internal DispatcherTimer? Timer { get; set; }

    internal DateTime StartedAt { get; set; }

    /// <summary>
    /// Time left on the countdown, which Pause reduces by what has elapsed since StartedAt.
    /// </summary>
    internal TimeSpan Remaining { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
