/*
 * Runs the API in process with WebApplicationFactory and drives it over HTTP the way the client
 * does. StartAsync signs in the administrator so every later request carries its Bearer token. By
 * default it also creates a company, selects it with Open and adds the current year's exercice
 * inside it. Send, and the Get, Post, Put and Delete shortcuts over it, assert success and return
 * the response JSON, while Raw and Refused leave the status to the caller. The other helpers post
 * minimal customers, products, documents and stock entries.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace SmartManagement.Tests.Api;

/// <summary>
/// The API in process (its own in-memory database), called over HTTP as the client calls it: the administrator of
/// appsettings.json signed in (Bearer), a company created and opened (X-Company-Id) with this year's exercice.
/// </summary>
internal sealed class ApiHarness : IAsyncDisposable
{
    public const string AdminPassword = "Admin@2026";
    public static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// One factory per harness, so each test runs against its own API instance.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory = new();

    private ApiHarness() => Http = _factory.CreateClient();

    public HttpClient Http { get; }

    public static async Task<ApiHarness> StartAsync(bool withCompany = true)
    {
        var api = new ApiHarness();
        await api.SignInAsync("admin", AdminPassword);
        if (withCompany)
        {
            // The company is opened before the exercice is posted, so the exercice is created in
            // that company. It runs from 1 January to 31 December of the current year.
            api.Open((await api.Post("api/companies", NewCompany("Atlas SARL"))).Id());
            await api.Post("api/exercices", new { label = $"{Today.Year}", startDate = new DateTime(Today.Year, 1, 1), endDate = new DateTime(Today.Year, 12, 31) });
        }
        return api;
    }

    public async Task SignInAsync(string userName, string password)
    {
        var login = await Post("api/auth/login", new { userName, password });
        // Sets the token on the default headers, so every later request runs as this user until
        // the next sign-in.
        Http.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
    }

    /// <summary>The company of the next calls; none for the calls without one (company list and creation).</summary>
    public void Open(Guid? companyId)
    {
        // Removing the header first keeps a single value when switching companies, and a null id
        // leaves later calls with no company at all.
        Http.DefaultRequestHeaders.Remove("X-Company-Id");
        if (companyId is not null)
            Http.DefaultRequestHeaders.Add("X-Company-Id", companyId.ToString());
    }

    public Task<JsonElement> Get(string url) => Send(HttpMethod.Get, url);
    /// <summary>
    /// A missing body is sent as an empty JSON object, so every POST carries JSON content.
    /// </summary>
    public Task<JsonElement> Post(string url, object? body = null) => Send(HttpMethod.Post, url, body ?? new { });
    public Task<JsonElement> Put(string url, object body) => Send(HttpMethod.Put, url, body);
    public Task<JsonElement> Delete(string url) => Send(HttpMethod.Delete, url);

    public async Task<JsonElement> Send(HttpMethod method, string url, object? body = null)
    {
        using var response = await Raw(method, url, body);
        var text = await response.Content.ReadAsStringAsync();
        // The failure message carries the method, URL, status code and body, so a refused call
        // shows the API's own reason.
        Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty body gives the default JsonElement. Clone detaches the element from the parsed
        // document so it can be used after parsing.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public Task<HttpResponseMessage> Raw(HttpMethod method, string url, object? body = null)
        => Http.SendAsync(new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) });

    /// <summary>The ProblemDetails <c>detail</c> of a call refused with <paramref name="status"/>.</summary>
    public async Task<string> Refused(HttpStatusCode status, HttpMethod method, string url, object? body = null)
    {
        using var response = await Raw(method, url, body);
        Assert.Equal(status, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString()!;
    }

    public static object NewCompany(string name)
        => new { name, isActive = true, iceNumber = "001234567000089", ifNumber = "1234567", tpNumber = "7654321" };

    public Task<JsonElement> Third(int type, string name)
        => Post("api/thirds", new { type, name, category = 0, isExempt = false, addresses = Array.Empty<object>() });

    /// <summary>
    /// The buying price is half the selling price, and stock management is on unless stock is
    /// false.
    /// </summary>
    public Task<JsonElement> Product(string designation, decimal price, bool stock = true) => Post("api/products", new
    {
        designation, reference = "REF-" + designation, description = "", barCode = "", imagePath = "", status = 0, category = 0,
        priceType = 1, buyingPrice = price / 2, logisticsPrice = 0, priceValue = price, hasStockManagement = stock,
        specifications = new { }, warranty = "", observation = ""
    });

    public Task<JsonElement> Document(int type, Guid thirdId, params (Guid Product, decimal Quantity)[] lines) => Post("api/documents", new
    {
        type, date = Today, thirdId, discount = 0, retentionRate = 0,
        lines = lines.Select(l => new { productId = l.Product, quantity = l.Quantity })
    });

    /// <summary>
    /// The stock is entered in the first warehouse the API lists, at a unit cost of 4.
    /// </summary>
    public async Task StockIn(Guid productId, decimal quantity) => await Post("api/stock-movements", new
    {
        date = DateTime.Today, type = 1, productId, warehouseId = (await Get("api/warehouses"))[0].Id(), quantity, unitCost = 4m, reason = "Stock initial"
    });

    /// <summary>A customer invoice of 2 × 10 + 1 × 20 = 40 HT, validated, and the customer.</summary>
    public async Task<(JsonElement Customer, JsonElement Invoice)> ValidatedInvoiceAsync()
    {
        var customer = await Third(1, "Client Alpha");
        var (pen, book) = ((await Product("Stylo", 10)).Id(), (await Product("Cahier", 20)).Id());
        // Ten units of each product are entered before the invoice of 2 pens and 1 notebook is
        // created and then passed through the status route.
        await StockIn(pen, 10);
        await StockIn(book, 10);
        var invoice = await Document(3, customer.Id(), (pen, 2), (book, 1));
        // Returns the document from the status call rather than the one first created.
        return (customer, await Post($"api/documents/{invoice.Id()}/status", new { action = 0 }));
    }

    public ValueTask DisposeAsync()
    {
        // The HttpClient is disposed before the factory that created it.
        Http.Dispose();
        return _factory.DisposeAsync();
    }
}

internal static class JsonElementExtensions
{
    /// <summary>
    /// Id reads the "id" property as a Guid. Text uses ToString, so numbers and booleans come back
    /// as text too, while Number needs a JSON number.
    /// </summary>
    public static Guid Id(this JsonElement element) => element.GetProperty("id").GetGuid();
    public static string Text(this JsonElement element, string name) => element.GetProperty(name).ToString();
    public static decimal Number(this JsonElement element, string name) => element.GetProperty(name).GetDecimal();
}
