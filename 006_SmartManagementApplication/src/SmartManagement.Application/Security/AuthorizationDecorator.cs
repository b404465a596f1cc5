/*
 * Wraps a handler so each input passes an account check before the inner handler runs. The current
 * account is loaded and stored on the shared session, then rules apply in order. User and role
 * management inputs are refused, and company lists are filtered to the companies the account can
 * reach. For non-admins, the account must reach the current company and hold the module right
 * mapped by PermissionRules, which some input types widen or narrow.
 */
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;

namespace SmartManagement.Application.Security;

internal sealed class AuthorizationDecorator<TInput, TResult>(
    IHandler<TInput, TResult> inner,
    IAccountService accounts,
    ICompanyScopeProvider companyScope,
    SecuritySession session) : IHandler<TInput, TResult> where TInput : class
{
    public async Task<TResult> HandleAsync(TInput input, CancellationToken cancellationToken = default)
    {
        // The account is stored before any check runs, so it stays on the session even when the
        // call is refused.
        var account = await accounts.CurrentAsync(cancellationToken);
        session.Account = account;

        // These inputs are refused for every account, admins included.
        if (input is CreateUserCommand or CreateRoleCommand or GetUsersQuery or GetRolesQuery)
            throw new AccessDeniedException("Utilisez la gestion sécurisée des utilisateurs.");

        if (input is GetCompaniesQuery)
        {
            // The inner handler runs first, then its list is cut to companies the account can
            // reach, so an inactive account gets an empty array.
            var companies = await inner.HandleAsync(input, cancellationToken) as IReadOnlyList<CompanyDto>
                            ?? throw new InvalidOperationException("Unexpected companies result.");
            return (TResult)(object)companies.Where(c => account.CanAccess(c.Id)).ToArray();
        }

        // Admins skip every check below and go straight to the inner handler.
        if (!account.IsAdmin)
        {
            if (!account.CanAccess(companyScope.CurrentCompanyId))
                throw new AccessDeniedException("Vous n'avez pas accès à ce dossier.");

            var (module, right) = PermissionRules.For(input);
            var allowed = account.Can(companyScope.CurrentCompanyId, module, right);
            // Search inputs also pass with read access on any listed module, so a Stock reader can
            // search products.
            if (input is SearchProductsQuery)
                allowed |= account.Can(companyScope.CurrentCompanyId, SecurityModule.Products, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Stock, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Reports, AccessRight.Read);
            if (input is SearchThirdsQuery)
                allowed |= account.Can(companyScope.CurrentCompanyId, SecurityModule.Thirds, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Products, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Payments, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Reports, AccessRight.Read);
            // This is a plain assignment, so for these inputs any earlier result is replaced by
            // company access alone.
            if (input is GetExercicesQuery or GetDashboardQuery)
                allowed = account.CanAccess(companyScope.CurrentCompanyId);
            if (input is GetWarehousesQuery or GetProductWarehousesQuery)
                allowed |= account.Can(companyScope.CurrentCompanyId, SecurityModule.Stock, AccessRight.Read)
                           || account.Can(companyScope.CurrentCompanyId, SecurityModule.Products, AccessRight.Read);
            if (input is GetPaymentMethodsQuery)
                allowed |= account.Can(companyScope.CurrentCompanyId, SecurityModule.Payments, AccessRight.Read);
            // From here &= narrows instead, so the base rule and this extra right must both hold.
            if (input is TransferCommercialDocumentCommand or GroupCommercialDocumentsCommand)
                allowed &= account.Can(companyScope.CurrentCompanyId, SecurityModule.Documents, AccessRight.Modify);
            if (input is SettleInvoicesCommand)
                allowed &= account.Can(companyScope.CurrentCompanyId, SecurityModule.Payments, AccessRight.Validate);
            // Only creating an exercice that closes the current one needs Parameters validation.
            if (input is CreateExerciceCommand { CloseCurrent: true })
                allowed &= account.Can(companyScope.CurrentCompanyId, SecurityModule.Parameters, AccessRight.Validate);
            if (!allowed) throw new AccessDeniedException("Vous n'avez pas les droits nécessaires.");
        }

        return await inner.HandleAsync(input, cancellationToken);
    }
}
