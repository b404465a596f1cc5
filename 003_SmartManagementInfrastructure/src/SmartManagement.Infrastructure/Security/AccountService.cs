/*
 * Manages accounts and sessions in the database and keeps the request's SecuritySession in step.
 * Login verifies the password hash, issues a random 32-byte Base64 token and stores only its
 * SHA-256 hex hash with a 12-hour UTC expiry. Every later call goes through CurrentUserAsync,
 * which hashes the session token again, finds an unexpired session of an active user and refreshes
 * session.Account. The user-management methods add an IsAdmin check on top of that. Access rights
 * are stored as one flat row per company and module and regrouped by ToDto.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Infrastructure.Models;

namespace SmartManagement.Infrastructure.Security;

/// <summary>
/// Comptes, droits par dossier et sessions. À la connexion, le jeton est rendu à l'appelant et seul son
/// hachage SHA-256 est conservé ; la déconnexion ferme la session. Un nouveau compte, comme un mot de
/// passe réinitialisé, a pour mot de passe <see cref="InitialPassword"/>.
/// </summary>
public sealed class AccountService(
    SmartManagementDbContext context,
    IPasswordHasher hasher,
    SecuritySession session,
    IConfiguration configuration) : IAccountService
{
    public const string InitialPassword = "123456";
    /// <summary>
    /// CurrentUserAsync compares ExpiresAt with UtcNow, and nothing in this class extends a session
    /// once it is created.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        // The user name is trimmed before the lookup, but the password is not. An unknown name, an
        // inactive account and a wrong password all raise the same exception, which
        // AuthorizationGuard counts as a refused login.
        var user = await context.Users.Include(u => u.Access)
            .FirstOrDefaultAsync(u => u.UserName == request.UserName.Trim(), cancellationToken);
        if (user is null || !user.IsActive || !hasher.Verify(user.PasswordHash, request.Password))
            throw new UnauthorizedAccessException("Identifiant ou mot de passe incorrect.");

        // Only the caller receives the raw token, while the session row keeps its hash.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTime.UtcNow.Add(SessionLifetime);
        context.UserSessions.Add(new UserSessionEntity { TokenHash = HashToken(token), UserId = user.Id, ExpiresAt = expiresAt });
        await context.SaveChangesAsync(cancellationToken);

        session.Token = token;
        session.Account = ToDto(user);
        return new LoginResult(token, session.Account, expiresAt);
    }

    public async Task<AccountDto> CurrentAsync(CancellationToken cancellationToken = default)
        => ToDto(await CurrentUserAsync(cancellationToken));

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // With no token there is no row to delete, and the session is cleared either way.
        if (!string.IsNullOrEmpty(session.Token))
        {
            var hash = HashToken(session.Token);
            context.UserSessions.RemoveRange(await context.UserSessions.Where(s => s.TokenHash == hash).ToListAsync(cancellationToken));
            await context.SaveChangesAsync(cancellationToken);
        }

        session.Token = null!;
        session.Account = null!;
    }

    public async Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default)
    {
        var user = await CurrentUserAsync(cancellationToken);
        // The current password is checked before the new one, so a wrong current password is
        // reported first. The only rule on the new password is that it is not blank.
        if (!hasher.Verify(user.PasswordHash, request.CurrentPassword))
            throw new DomainException("Le mot de passe actuel est incorrect.");
        if (string.IsNullOrWhiteSpace(request.NewPassword))
            throw new DomainException("Le nouveau mot de passe est obligatoire.");

        user.PasswordHash = hasher.Hash(request.NewPassword);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Called only for its check: it throws unless the caller has a live session on an active
        // admin account.
        await AdministratorAsync(cancellationToken);
        var users = await context.Users.AsNoTracking().Include(u => u.Access).OrderBy(u => u.UserName).ToListAsync(cancellationToken);
        return users.Select(ToDto).ToList();
    }

    public async Task<AccountDto> SaveAsync(SaveAccountRequest request, CancellationToken cancellationToken = default)
    {
        var admin = await AdministratorAsync(cancellationToken);
        var userName = request.UserName?.Trim();
        if (string.IsNullOrEmpty(userName))
            throw new DomainException("L'identifiant est obligatoire.");
        // The name must be unique among other accounts, and excluding request.Id lets an account
        // keep its own name. For a new account request.Id is null, so every existing account
        // counts.
        if (await context.Users.AnyAsync(u => u.UserName == userName && u.Id != request.Id, cancellationToken))
            throw new DomainException($"L'identifiant « {userName} » est déjà utilisé.");

        UserEntity user;
        if (request.Id is { } id)
        {
            user = await context.Users.Include(u => u.Access).FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                   ?? throw new DomainException("Ce compte n'existe pas.");
            // Stops the caller from removing their own admin flag or deactivating their own
            // account.
            if (user.Id == admin.Id && (!request.IsAdmin || !request.IsActive))
                throw new DomainException("Vous ne pouvez pas retirer vos propres droits d'administrateur.");
        }
        else
        {
            // A new account starts with the hashed initial password.
            user = new UserEntity { Id = Guid.NewGuid(), PasswordHash = hasher.Hash(InitialPassword) };
            context.Users.Add(user);
        }

        user.UserName = userName;
        user.IsAdmin = request.IsAdmin;
        user.IsSalesperson = request.IsSalesperson;
        user.IsActive = request.IsActive;
        user.FullName = Clean(request.FullName);
        user.Email = Clean(request.Email);
        user.Phone = Clean(request.Phone);
        // Access is replaced as a whole: all existing rows are deleted and one row is added for
        // each company and module pair in the request. For example, a request with two companies
        // of three modules each gives six rows.
        foreach (var access in user.Access.ToList())
            context.Remove(access);
        user.Access = request.Companies
            .SelectMany(c => c.Modules.Select(m => new UserAccessEntity { UserId = user.Id, CompanyId = c.CompanyId, Module = (int)m.Module, Rights = (int)m.Rights }))
            .ToList();
        foreach (var access in user.Access)
            context.Entry(access).State = EntityState.Added;

        await context.SaveChangesAsync(cancellationToken);
        return ToDto(user);
    }

    public async Task ResetPasswordAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await AdministratorAsync(cancellationToken);
        var user = await context.Users.FirstOrDefaultAsync(u => u.Id == id, cancellationToken)
                   ?? throw new DomainException("Ce compte n'existe pas.");
        user.PasswordHash = hasher.Hash(InitialPassword);
        // Deleting every session of the account makes its existing tokens fail from the next call
        // on.
        context.UserSessions.RemoveRange(await context.UserSessions.Where(s => s.UserId == id).ToListAsync(cancellationToken));
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Un commercial (non administrateur) porte lui-même ses ventes : une nouvelle pièce lui revient, une pièce
    /// existante garde son commercial. Les autres comptes choisissent librement.
    /// </summary>
    public async Task<Guid?> ResolveCommercialAsync(Guid? requestedId, Guid? documentId, CancellationToken cancellationToken = default)
    {
        // CurrentAsync throws without a live session. Admins and non-salespeople get requestedId
        // back unchanged. For a salesperson, requestedId is ignored: an existing document keeps
        // its stored CommercialId. A new document, an unknown id or a document with no commercial
        // falls back to the caller's own id.
        var me = await CurrentAsync(cancellationToken);
        if (me.IsAdmin || !me.IsSalesperson)
            return requestedId;

        var current = documentId is { } id
            ? await context.CommercialDocuments.AsNoTracking().Where(d => d.Id == id).Select(d => d.CommercialId).FirstOrDefaultAsync(cancellationToken)
            : null;
        return current ?? me.Id;
    }

    /// <summary>
    /// Sans aucun compte, crée l'administrateur nommé dans la configuration
    /// (<c>Authentication:AdministratorUserName</c> et <c>Authentication:AdministratorPassword</c>).
    /// </summary>
    public async Task EnsureAdministratorAsync(CancellationToken cancellationToken = default)
    {
        var userName = configuration["Authentication:AdministratorUserName"]?.Trim();
        var password = configuration["Authentication:AdministratorPassword"];
        // Runs only when both settings are non-empty and no account exists at all. Once any
        // account exists, later changes to these settings have no effect here.
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password) || await context.Users.AnyAsync(cancellationToken))
            return;

        context.Users.Add(new UserEntity
        {
            Id = Guid.NewGuid(), UserName = userName, PasswordHash = hasher.Hash(password), IsAdmin = true, IsActive = true,
            FullName = "Administrateur"
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task<UserEntity> CurrentUserAsync(CancellationToken cancellationToken)
    {
        // A missing token and a token without an unexpired session both raise
        // AuthenticationRequiredException. Because of the IsActive filter, an account that has
        // been deactivated loses its open sessions on its next call.
        if (string.IsNullOrEmpty(session.Token))
            throw new AuthenticationRequiredException();

        var hash = HashToken(session.Token);
        var now = DateTime.UtcNow;
        var userId = await context.UserSessions.Where(s => s.TokenHash == hash && s.ExpiresAt > now)
            .Select(s => (Guid?)s.UserId).FirstOrDefaultAsync(cancellationToken);
        var user = userId is null ? null
            : await context.Users.Include(u => u.Access).FirstOrDefaultAsync(u => u.Id == userId && u.IsActive, cancellationToken);
        if (user is null)
            throw new AuthenticationRequiredException();

        // Refreshing session.Account here keeps it current for the rest of the request, for
        // instance after an admin has changed this user's access.
        session.Account = ToDto(user);
        return user;
    }

    private async Task<UserEntity> AdministratorAsync(CancellationToken cancellationToken)
    {
        var user = await CurrentUserAsync(cancellationToken);
        return user.IsAdmin ? user : throw new AccessDeniedException("Seul un administrateur gère les utilisateurs.");
    }

    /// <summary>
    /// Rows are grouped by CompanyId, and the stored integers are cast back to SecurityModule and
    /// AccessRight. For example, three rows for companies A, A and B become two CompanyAccess
    /// entries holding two and one ModuleAccess.
    /// </summary>
    private static AccountDto ToDto(UserEntity user) => new(
        user.Id, user.UserName, user.IsAdmin, user.IsSalesperson, user.IsActive,
        user.Access.GroupBy(a => a.CompanyId)
            .Select(g => new CompanyAccess(g.Key, g.Select(a => new ModuleAccess((SecurityModule)a.Module, (AccessRight)a.Rights)).ToList()))
            .ToList(),
        user.FullName, user.Email, user.Phone);

    /// <summary>
    /// Upper-case hex of SHA-256 over the token's UTF-8 bytes; login, logout and lookup all use
    /// this same form, so their hashes match.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Null, empty or whitespace-only input becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
