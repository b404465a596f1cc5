/*
 * Tracks overlapping work with a counter. Begin increments it and sets the message; disposing the
 * returned handle decrements it, and only the last handle clears the message.
 */
using System.ComponentModel;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>Compte les travaux en cours : le poste reste occupé jusqu'à la fin du dernier.</summary>
public sealed class BusyService : IBusyService
{
    private readonly object _gate = new();
    private int _count;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsBusy => Volatile.Read(ref _count) > 0;

    public string? Message { get; private set; }

    public IDisposable Begin(string message)
    {
        lock (_gate)
        {
            _count++;
            Message = message;
        }
        Changed();
        return new Work(this);
    }

    private void End()
    {
        lock (_gate)
        {
            // The message from the latest Begin stays until all work ends, even when that work
            // finishes first.
            if (--_count == 0) Message = null;
        }
        Changed();
    }

    private void Changed()
    {
        // Both events are raised outside the lock, on the caller's thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
    }

    private sealed class Work(BusyService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes a second Dispose a no-op, so one Begin never lowers the count twice.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.End();
        }
    }
}
