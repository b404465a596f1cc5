using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Tests;

/// <summary>
/// Session renewal. A refused token is renewed by <see cref="SessionRenewal.RenewAsync"/>, which opens the WPF sign-in
/// form: it cannot run here (PresentationFramework does not load), neither for a remote token the API refuses nor for
/// any local call refused (the local handlers' decorator always goes through it). What runs: a remote call without a
/// token surfaces as <see cref="AuthenticationRequiredException"/>, which the renewal catches, and runs once signed in.
/// </summary>
public class ClientSessionTests
{
    [Fact]
    public async Task Remote_call_without_a_session_asks_to_sign_in_and_runs_once_signed_in()
    {
        var client = await ClientHarness.StartInCompanyAsync(ClientMode.Remote);
        var (session, thirds) = (client.Get<SecuritySession>(), client.Get<IThirdService>());
        // A null token makes the remote call fail before any request is sent. Outside the renewal
        // wrapper, the failure reaches the caller as AuthenticationRequiredException instead of
        // opening the sign-in form.
        session.Token = null!;
        await Assert.ThrowsAsync<AuthenticationRequiredException>(() => thirds.GetThirdsAsync(null));
        session.Token = (await client.Get<IAccountService>().LoginAsync(new LoginRequest("admin", "Admin@2026"))).Token;
        // RunAsync wraps the same call once a token is set again. The company is new, so no thirds
        // come back.
        Assert.Empty(await client.Get<SessionRenewal>().RunAsync(() => thirds.GetThirdsAsync(null)));
    }
}
