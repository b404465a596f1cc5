/*
 * Tests sign in through ApiHarness, with or without a company, and check session rules at the HTTP
 * level. The health check needs no token, and a wrong password or an ended session gives 401 with
 * its message. A user limited to one company gets 403 when a request names another company.
 */
using System.Net;

namespace SmartManagement.Tests.Api;

/// <summary>The API starts, answers its health check and lets only live sessions in, each in its own companies.</summary>
public class ApiStartTests
{
    [Fact]
    public async Task Health_answers_without_a_session()
    {
        await using var api = await ApiHarness.StartAsync(withCompany: false);
        // Clearing the default bearer header makes the health call anonymous, because the harness
        // otherwise sends its session token.
        api.Http.DefaultRequestHeaders.Authorization = null;
        Assert.Equal("ok", (await api.Get("api/health")).Text("status"));
    }

    [Fact]
    public async Task Administrator_signs_in_and_lists_and_creates_companies()
    {
        await using var api = await ApiHarness.StartAsync(withCompany: false);
        // The harness session is an administrator, and that is what allows the company to be
        // created next.
        Assert.True((await api.Get("api/auth/me")).GetProperty("isAdmin").GetBoolean());
        await api.Post("api/companies", ApiHarness.NewCompany("Atlas SARL"));
        Assert.Equal("Atlas SARL", Assert.Single((await api.Get("api/companies")).EnumerateArray()).Text("name"));
    }

    [Fact]
    public async Task Wrong_password_is_refused_with_its_message()
    {
        await using var api = await ApiHarness.StartAsync(withCompany: false);
        Assert.Equal("Identifiant ou mot de passe incorrect.", await api.Refused(HttpStatusCode.Unauthorized, HttpMethod.Post,
            "api/auth/login", new { userName = "admin", password = "faux" }));
    }

    [Fact]
    public async Task A_call_needs_the_token_of_a_live_session()
    {
        await using var api = await ApiHarness.StartAsync();
        await api.Get("api/thirds");
        await api.Post("api/auth/logout");
        // After logout the same token is still sent, so this 401 comes from a dead session rather
        // than a missing header.
        Assert.Equal("Veuillez vous connecter.", await api.Refused(HttpStatusCode.Unauthorized, HttpMethod.Get, "api/thirds"));
        api.Http.DefaultRequestHeaders.Authorization = null;
        // A request with no header at all is refused with 401 as well; its message is not checked
        // here.
        await api.Refused(HttpStatusCode.Unauthorized, HttpMethod.Get, "api/thirds");
    }

    [Fact]
    public async Task A_user_is_refused_another_companys_header()
    {
        await using var api = await ApiHarness.StartAsync();
        var own = (await api.Get("api/companies"))[0].Id();
        api.Open(null);
        var other = (await api.Post("api/companies", ApiHarness.NewCompany("Autre SARL"))).Id();
        // The new non-admin account gets rights only in the first company, not in the company just
        // created.
        await api.Post("api/accounts", new
        {
            userName = "vendeur", isAdmin = false, isSalesperson = false, isActive = true,
            companies = new[] { new { companyId = own, modules = new[] { new { module = 1, rights = 1 } } } }
        });
        await api.SignInAsync("vendeur", "123456");
        api.Open(own);
        await api.Get("api/thirds");
        api.Open(other);
        // The session is live, so the refusal is 403 rather than 401: the user is known but has no
        // rights in the requested company.
        Assert.Equal("Vous n'avez pas accès à ce dossier.", await api.Refused(HttpStatusCode.Forbidden, HttpMethod.Get, "api/thirds"));
    }
}
