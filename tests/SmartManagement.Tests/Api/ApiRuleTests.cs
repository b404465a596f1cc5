/*
 * Each test starts its own API through ApiHarness, breaks one business rule over HTTP and gets the
 * refusal's detail from Refused, which also checks the expected status code. Most tests then read
 * the data back to show that the refused call left it unchanged: an invoice balance, or a count of
 * warehouses or thirds.
 */
using System.Net;

namespace SmartManagement.Tests.Api;

/// <summary>Broken rules come back as 400 ProblemDetails whose detail is the rule's message, and change nothing.</summary>
public class ApiRuleTests
{
    [Fact]
    public async Task A_validated_invoice_cannot_be_validated_again()
    {
        await using var api = await ApiHarness.StartAsync();
        // The harness returns a customer and an invoice it has already validated, so a second
        // validation runs into the draft-only rule.
        var (_, invoice) = await api.ValidatedInvoiceAsync();
        Assert.Equal("Only a draft document can be validated.", await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post,
            $"api/documents/{invoice.Id()}/status", new { action = 0 }));
    }

    [Fact]
    public async Task An_allocation_beyond_the_invoice_balance_is_refused()
    {
        await using var api = await ApiHarness.StartAsync();
        var (customer, invoice) = await api.ValidatedInvoiceAsync();
        var cash = await api.Post("api/payment-methods", new { name = "Espèces", isActive = true });
        var payment = await api.Post("api/payments", new { type = 0, number = "ENC-1", date = DateTime.Today, thirdId = customer.Id(), exerciceId = invoice.GetProperty("exerciceId").GetGuid(), paymentMethodId = cash.Id(), amount = 100 });
        // The payment of 100 is validated before the allocation, so the refused 50 fits within the
        // payment and breaks only the invoice's balance.
        await api.Post($"api/payments/{payment.Id()}/validate");
        var detail = await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post, $"api/payments/{payment.Id()}/allocations", new { documentId = invoice.Id(), amount = 50 });
        Assert.Contains(invoice.Text("number"), detail);
        // A remaining amount of 40 is the harness invoice's untouched balance, which shows that
        // the refused 50 left no allocation behind.
        Assert.Equal(40m, (await api.Get($"api/documents/{invoice.Id()}/payments")).Number("remainingAmount"));
    }

    [Fact]
    public async Task No_document_is_saved_in_a_closed_exercice()
    {
        await using var api = await ApiHarness.StartAsync();
        // The first listed exercice is closed without carrying pending documents over, so the
        // document dated ApiHarness.Today falls into a closed exercice.
        await api.Post($"api/exercices/{(await api.Get("api/exercices"))[0].Id()}/close", new { carryOverPending = false });
        var customer = await api.Third(1, "Client");
        var pen = await api.Product("Stylo", 10);
        var detail = await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post, "api/documents", new
        {
            type = 0, date = ApiHarness.Today, thirdId = customer.Id(), discount = 0, retentionRate = 0, lines = new[] { new { productId = pen.Id(), quantity = 1 } }
        });
        Assert.Contains("is closed", detail);
    }

    [Fact]
    public async Task A_warehouse_code_is_used_once()
    {
        await using var api = await ApiHarness.StartAsync();
        await api.Post("api/warehouses", new { code = "DEP2", name = "Dépôt 2" });
        Assert.Equal("The warehouse code 'DEP2' is already used.", await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post,
            "api/warehouses", new { code = "DEP2", name = "Autre dépôt" }));
        // Two warehouses means the duplicate DEP2 was not stored: one warehouse existed before the
        // first DEP2 was added.
        Assert.Equal(2, (await api.Get("api/warehouses")).GetArrayLength());
    }

    [Fact]
    public async Task A_customer_needs_a_name()
    {
        await using var api = await ApiHarness.StartAsync();
        Assert.Equal("Le nom ou la raison sociale est obligatoire.", await api.Refused(HttpStatusCode.BadRequest, HttpMethod.Post,
            "api/thirds", new { type = 1, name = " ", category = 0, isExempt = false, addresses = Array.Empty<object>() }));
        // A name of a single space counts as missing, and zero thirds shows that nothing was
        // saved.
        Assert.Equal(0, (await api.Get("api/thirds")).GetArrayLength());
    }
}
