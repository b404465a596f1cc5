/*
 * Returns the options monitor's current authentication settings, read afresh on each access.
 */
using Microsoft.Extensions.Options;

namespace SmartManagement.Api.Security;

public sealed class AuthenticationOptionsStore(IOptionsMonitor<AuthenticationOptions> options) : IAuthenticationOptionsStore
{
    public AuthenticationOptions Current => options.CurrentValue;
}
