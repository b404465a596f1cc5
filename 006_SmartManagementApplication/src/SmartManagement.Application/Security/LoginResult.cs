/*
 * Pairs an issued token with its account and an expiry time.
 */
namespace SmartManagement.Application.Security;

public sealed record LoginResult(string Token, AccountDto Account, DateTime ExpiresAt);
