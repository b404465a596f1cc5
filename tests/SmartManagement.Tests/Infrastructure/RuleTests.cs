/*
 * Checks the error paths the business jobs rely on: sign-in and account management, per-module
 * rights inside handlers, closed exercices and refused document changes. Each test starts its own
 * harness, and where a second user is needed the administrator creates it, signs it in and passes
 * its token explicitly to Send or Accounts.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Tests.Infrastructure;

/// <summary>The rules and error paths the jobs rest on: accounts and rights, exercices, documents.</summary>
public class RuleTests
{
    [Fact]
    public async Task Accounts_sign_in_with_their_password_and_only_the_administrator_manages_them()
    {
        var app = await AppHarness.StartAsync();
        // A wrong password throws instead of returning a token.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Accounts(a => a.LoginAsync(new LoginRequest("admin", "wrong"))));

        var companyId = (await app.Send<GetCompaniesQuery, IReadOnlyList<CompanyDto>>(new GetCompaniesQuery()))[0].Id;
        // The clerk gets read access to Thirds in the one existing company and nothing else.
        var clerk = await app.Accounts(a => a.SaveAsync(new SaveAccountRequest(null, "vendeur", false, true, true,
            [new CompanyAccess(companyId, [new ModuleAccess(SecurityModule.Thirds, AccessRight.Read)])])));
        // The clerk signs in with 123456, a password the save request never set.
        var token = (await app.Accounts(a => a.LoginAsync(new LoginRequest("vendeur", "123456")))).Token;
        // With the clerk's token, CurrentAsync returns the clerk rather than the administrator.
        Assert.Equal(clerk.Id, (await app.Accounts(a => a.CurrentAsync(), token)).Id);
        // Listing accounts is refused for anyone but the administrator.
        await Assert.ThrowsAsync<AccessDeniedException>(() => app.Accounts(a => a.ListAsync(), token));

        // The lambda returns true only to fit Accounts' Func returning Task<T>.
        await app.Accounts(async a => { await a.LogoutAsync(); return true; }, token);
        // After logout the same token no longer signs anyone in.
        await Assert.ThrowsAsync<AuthenticationRequiredException>(() => app.Accounts(a => a.CurrentAsync(), token));
    }

    [Fact]
    public async Task Handlers_refuse_a_user_without_the_right()
    {
        var app = await AppHarness.StartAsync();
        var companyId = (await app.Send<GetCompaniesQuery, IReadOnlyList<CompanyDto>>(new GetCompaniesQuery()))[0].Id;
        await app.Accounts(a => a.SaveAsync(new SaveAccountRequest(null, "lecteur", false, false, true,
            [new CompanyAccess(companyId, [new ModuleAccess(SecurityModule.Thirds, AccessRight.Read)])])));
        var token = (await app.Accounts(a => a.LoginAsync(new LoginRequest("lecteur", "123456")))).Token;

        // The reader has Thirds read access, so the query succeeds, and it returns an empty list
        // because no third exists yet.
        Assert.Empty(await app.Send<GetThirdsQuery, IReadOnlyList<ThirdDto>>(new GetThirdsQuery(), token));
        // Products are outside the reader's rights, so that handler throws.
        await Assert.ThrowsAsync<AccessDeniedException>(() => app.Send<GetProductsQuery, IReadOnlyList<ProductDto>>(new GetProductsQuery(), token));
    }

    [Fact]
    public async Task A_closed_exercice_takes_no_more_documents()
    {
        var app = await AppHarness.StartAsync();
        var (_, quote) = await app.ValidatedDocumentAsync(DocumentType.Quotation, 1m, 10m);
        // Closes the exercice the validated quote belongs to.
        await app.Send<CloseExerciceCommand, ExerciceChangeDto>(new(quote.ExerciceId));

        // A new quote with the same date, third and product falls in the closed exercice and is
        // refused with a message containing "closed".
        var error = await Assert.ThrowsAsync<DomainException>(() => app.Send<SaveCommercialDocumentCommand, CommercialDocumentDto>(new(
            null, DocumentType.Quotation, quote.Date, quote.ThirdId, null, null, null, null, null, null, 0m, 0m,
            [new SaveCommercialDocumentLine(null, quote.Lines[0].ProductId, 1m)])));
        Assert.Contains("closed", error.Message);
    }

    [Fact]
    public async Task A_refused_status_change_and_an_empty_name_are_rejected()
    {
        var app = await AppHarness.StartAsync();
        var (_, invoice) = await app.ValidatedDocumentAsync(DocumentType.CustomerInvoice, 1m, 10m);
        // A validated invoice cannot go back to draft.
        await Assert.ThrowsAsync<DomainException>(() => app.Send<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto>(new(invoice.Id, DocumentAction.BackToDraft)));
        // A name made only of whitespace is rejected like an empty one.
        await Assert.ThrowsAsync<DomainException>(() => app.CreateThirdAsync(ThirdType.Customer, " "));
    }
}
