using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Views;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// Holds a remote session alive past the server's token lifetime: where a
/// call is refused because the token has aged out, the user signs in again and
/// the call is sent once more.
/// </summary>
/// <remarks>
/// Only ever switched on once a remote session has been signed in — a solo
/// desktop has no token to expire.
/// </remarks>
public sealed class SessionRenewal
{
    private readonly IServiceProvider _services;
    private readonly SecuritySession _session;
    private readonly string _connectionDescription;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SessionRenewal(
        IServiceProvider services,
        SecuritySession session,
        string connectionDescription)
    {
        _services = services;
        _session = session;
        _connectionDescription = connectionDescription;
    }

    /// <summary>Set once a remote session exists; a solo desktop never answers a 401 with this.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Asks for a fresh sign-in because <paramref name="expiredToken"/> was
    /// refused. Concurrent callers queue behind the one form already on screen
    /// and keep their result together.
    /// </summary>
    public async Task<bool> RenewAsync(string? expiredToken)
    {
        if (!Enabled || expiredToken is null) return false;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another request has already got itself a new token while this one was
            // waiting, or in flight: there is no need to ask again, and a second ask
            // would throw away the result of the one that has just succeeded.
            if (_session.Token != expiredToken) return _session.Token is not null;

            // The form is pinned to its account: a renewal is never an invitation to
            // become somebody else.
            string? accountName = _session.Account?.UserName;
            Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (accountName is null || dispatcher is null) return false;

            IAccountService accounts = _services.GetRequiredService<IAccountService>();
            return await dispatcher.InvokeAsync(() =>
            {
                var login = new LoginWindow(accounts, _session, _connectionDescription, accountName);

                // Centre the dialog on the active visible window, falling back to the
                // main window when none is active.
                Window? current = System.Windows.Application.Current.Windows.OfType<Window>()
                                      .FirstOrDefault(w => w.IsActive)
                                  ?? System.Windows.Application.Current.MainWindow;
                if (current is not null && current.IsVisible && !ReferenceEquals(current, login))
                {
                    login.Owner = current;
                    login.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }

                return login.ShowDialog() == true;
            });
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> — a complete call, read back and all —
    /// and, where the server refuses the token as expired, renews it and runs
    /// the call once more.
    /// </summary>
    public async Task<T> RunAsync<T>(Func<Task<T>> action)
    {
        string? tokenUsed = _session.Token;
        try
        {
            return await action();
        }
        catch (AuthenticationRequiredException)
        {
            // Only when the token actually runs out; any other failure — and a
            // decline to sign in again — surfaces exactly as it always has.
            if (!await RenewAsync(tokenUsed)) throw;
        }

        return await action();
    }

    public Task RunAsync(Func<Task> action) =>
        RunAsync(async () =>
        {
            await action();
            return true;
        });
}
