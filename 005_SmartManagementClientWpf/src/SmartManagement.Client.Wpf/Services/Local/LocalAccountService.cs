/*
 * Forwards account operations to a concrete AccountService resolved in a new dependency-injection
 * scope for each call. Call creates that scope, awaits the operation and only then disposes the
 * scope. Run wraps Call in renewal.RunAsync, so those operations pass through session renewal
 * before they run. Login and logout use Call directly and skip renewal. Reading the current
 * account, changing or resetting a password, listing and saving accounts, and resolving a
 * commercial all go through Run.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Infrastructure.Security;

namespace SmartManagement.Client.Wpf.Services.Local;

/// <summary>
/// Servicio de cuentas local: resuelve el servicio de cuentas en un scope de
/// inyección propio por llamada. Las operaciones que requieren sesión pasan
/// por la renovación de sesión antes de ejecutarse.
/// </summary>
internal sealed class LocalAccountService(IServiceScopeFactory scopes, SessionRenewal renewal) : IAccountService
{
    /// <summary>
    /// The await keeps the scope open until the action finishes. Returning the task without
    /// awaiting would dispose the scope and its services while the operation is still running.
    /// </summary>
    private async Task<T> Call<T>(Func<IAccountService, Task<T>> action)
    {
        using var scope = scopes.CreateScope();
        // Resolves the concrete AccountService type rather than the IAccountService interface.
        var service = scope.ServiceProvider.GetRequiredService<AccountService>();
        return await action(service);
    }

    /// <summary>
    /// Adapts a non-generic action by returning a dummy true, so it can reuse the generic scope
    /// handling.
    /// </summary>
    private Task Call(Func<IAccountService, Task> action) =>
        Call(async service => { await action(service); return true; });

    /// <summary>
    /// Renewal receives a lambda rather than a started task, so every time renewal invokes it, Call
    /// builds a new scope.
    /// </summary>
    private Task<T> Run<T>(Func<IAccountService, Task<T>> action) =>
        renewal.RunAsync(() => Call(action));

    private Task Run(Func<IAccountService, Task> action) =>
        renewal.RunAsync(() => Call(action));

    public Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default) =>
        Call(service => service.LoginAsync(request, cancellationToken));

    public Task<AccountDto> CurrentAsync(CancellationToken cancellationToken = default) =>
        Run(service => service.CurrentAsync(cancellationToken));

    public Task LogoutAsync(CancellationToken cancellationToken = default) =>
        Call(service => service.LogoutAsync(cancellationToken));

    public Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default) =>
        Run(service => service.ChangePasswordAsync(request, cancellationToken));

    public Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken cancellationToken = default) =>
        Run(service => service.ListAsync(cancellationToken));

    public Task<AccountDto> SaveAsync(SaveAccountRequest request, CancellationToken cancellationToken = default) =>
        Run(service => service.SaveAsync(request, cancellationToken));

    public Task ResetPasswordAsync(Guid id, CancellationToken cancellationToken = default) =>
        Run(service => service.ResetPasswordAsync(id, cancellationToken));

    public Task<Guid?> ResolveCommercialAsync(Guid? requestedId, Guid? documentId, CancellationToken cancellationToken = default) =>
        Run(service => service.ResolveCommercialAsync(requestedId, documentId, cancellationToken));
}
