/*
 * Application-facing contract for account handling: logging in and out, reading the current
 * account, changing or resetting passwords, listing and saving accounts. Every call is
 * asynchronous and takes an optional cancellation token.
 */
namespace SmartManagement.Application.Security;

public interface IAccountService
{
    Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default);
    Task<AccountDto> CurrentAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
    Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken cancellationToken = default);
    Task<AccountDto> SaveAsync(SaveAccountRequest request, CancellationToken cancellationToken = default);
    Task ResetPasswordAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both ids are optional, and the result may be null, so callers must handle the case where no
    /// commercial id comes back.
    /// </summary>
    Task<Guid?> ResolveCommercialAsync(Guid? requestedId, Guid? documentId, CancellationToken cancellationToken = default);
}
