/*
 * Registers a scoped handler for each request/result pair, then replaces every `IHandler<,>`
 * registration in the collection with a factory that builds a decorated chain around the concrete
 * handler. First the typed registrations are added. Then a second pass takes a snapshot of all
 * descriptors whose service type is a closed `IHandler<,>`, removes each one and re-adds its
 * service type with a factory. Each factory nests the real handler inside `AuditDecorator`, then
 * `AuthorizationDecorator`, then `HandlerLoggingDecorator`, and returns the logging layer to the
 * caller. Handler registrations added after this method returns are not wrapped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Diagnostics;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;

namespace SmartManagement.Application;

/// <summary>
/// Static holder for the `AddApplicationServices` extension method, which the host calls on its
/// service collection while configuring dependency injection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Calling this twice on one collection throws. The second wrapping pass finds the first call's
    /// factory descriptors, which have no `ImplementationType`. Registrations made by other code
    /// before this call are scanned too, so those must also map an interface to a type.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        // Each line maps one closed `IHandler<TRequest, TResult>` to a concrete class by type. The
        // wrapping pass below depends on that form, because it reads `ImplementationType`. A
        // factory or instance registration here would make the pass throw instead of being
        // decorated.
        services.AddScoped<IHandler<BrowseProductsQuery, Dto.PagedResult<Dto.ProductDto>>, BrowseProductsQueryHandler>();
        services.AddScoped<IHandler<BrowseThirdsQuery, Dto.PagedResult<Dto.ThirdDto>>, BrowseThirdsQueryHandler>();
        services.AddScoped<IHandler<BrowseDocumentsQuery, Dto.PagedResult<Dto.CommercialDocumentSummaryDto>>, BrowseDocumentsQueryHandler>();
        services.AddScoped<IHandler<SearchProductsQuery, IReadOnlyList<Dto.DocumentProductDto>>, SearchProductsQueryHandler>();
        services.AddScoped<IHandler<SearchThirdsQuery, IReadOnlyList<Dto.DocumentThirdDto>>, SearchThirdsQueryHandler>();
        services.AddScoped<IHandler<GetThirdByIdQuery, Dto.ThirdDto?>, GetThirdByIdQueryHandler>();
        services.AddScoped<IHandler<CreateCompanyCommand, Dto.CompanyDto>, CreateCompanyCommandHandler>();
        services.AddScoped<IHandler<UpdateCompanyCommand, Dto.CompanyDto>, UpdateCompanyCommandHandler>();
        services.AddScoped<IHandler<GetCompaniesQuery, IReadOnlyList<Dto.CompanyDto>>, GetCompaniesQueryHandler>();
        services.AddScoped<IHandler<CreateThirdCommand, Dto.ThirdDto>, CreateThirdCommandHandler>();
        services.AddScoped<IHandler<ImportThirdsCommand, Dto.ThirdImportResultDto>, ImportThirdsCommandHandler>();
        services.AddScoped<IHandler<UpdateThirdCommand, Dto.ThirdDto>, UpdateThirdCommandHandler>();
        services.AddScoped<IHandler<GetThirdsQuery, IReadOnlyList<Dto.ThirdDto>>, GetThirdsQueryHandler>();
        services.AddScoped<IHandler<GetThirdCardLookupsQuery, Dto.ThirdCardLookupsDto>, GetThirdCardLookupsQueryHandler>();
        services.AddScoped<IHandler<CreateExerciceCommand, Dto.ExerciceChangeDto>, CreateExerciceCommandHandler>();
        services.AddScoped<IHandler<CloseExerciceCommand, Dto.ExerciceChangeDto>, CloseExerciceCommandHandler>();
        // A result type may be a plain value such as `int`. The wrapping pass treats it the same
        // as a DTO result and builds `AuditDecorator<CarryOverPendingDocumentsCommand, int>` and
        // the other layers from these arguments.
        services.AddScoped<IHandler<CarryOverPendingDocumentsCommand, int>, CarryOverPendingDocumentsCommandHandler>();
        services.AddScoped<IHandler<GetExercicesQuery, IReadOnlyList<Dto.ExerciceDto>>, GetExercicesQueryHandler>();
        services.AddScoped<IHandler<GetPendingDocumentCountQuery, int>, GetPendingDocumentCountQueryHandler>();
        services.AddScoped<IHandler<CreateProductCommand, Dto.ProductDto>, CreateProductCommandHandler>();
        services.AddScoped<IHandler<UpdateProductCommand, Dto.ProductDto>, UpdateProductCommandHandler>();
        services.AddScoped<IHandler<ImportProductsCommand, Dto.ProductImportResultDto>, ImportProductsCommandHandler>();
        services.AddScoped<IHandler<GetProductWarehousesQuery, IReadOnlyList<Dto.ProductWarehouseDto>>, GetProductWarehousesQueryHandler>();
        services.AddScoped<IHandler<SaveProductWarehousesCommand, bool>, SaveProductWarehousesCommandHandler>();
        services.AddScoped<IHandler<GetProductsQuery, IReadOnlyList<Dto.ProductDto>>, GetProductsQueryHandler>();
        services.AddScoped<IHandler<GetProductCardLookupsQuery, Dto.ProductCardLookupsDto>, GetProductCardLookupsQueryHandler>();
        // Commercial document save, status change, transfer and grouping each return the full
        // document DTO. Like every other entry, they get the same decorator chain with no
        // per-handler exceptions.
        services.AddScoped<IHandler<SaveCommercialDocumentCommand, Dto.CommercialDocumentDto>, SaveCommercialDocumentCommandHandler>();
        services.AddScoped<IHandler<ChangeCommercialDocumentStatusCommand, Dto.CommercialDocumentDto>, ChangeCommercialDocumentStatusCommandHandler>();
        services.AddScoped<IHandler<TransferCommercialDocumentCommand, Dto.CommercialDocumentDto>, TransferCommercialDocumentCommandHandler>();
        services.AddScoped<IHandler<GroupCommercialDocumentsCommand, Dto.CommercialDocumentDto>, GroupCommercialDocumentsCommandHandler>();
        services.AddScoped<IHandler<GetCommercialDocumentsQuery, IReadOnlyList<Dto.CommercialDocumentSummaryDto>>, GetCommercialDocumentsQueryHandler>();
        services.AddScoped<IHandler<GetCommercialDocumentQuery, Dto.CommercialDocumentDto?>, GetCommercialDocumentQueryHandler>();
        services.AddScoped<IHandler<GetDocumentCardLookupsQuery, Dto.DocumentCardLookupsDto>, GetDocumentCardLookupsQueryHandler>();
        services.AddScoped<IHandler<GetDocumentPaymentsQuery, Dto.DocumentPaymentsDto>, GetDocumentPaymentsQueryHandler>();
        services.AddScoped<IHandler<GetDocumentHistoryQuery, IReadOnlyList<Dto.DocumentHistoryItemDto>>, GetDocumentHistoryQueryHandler>();
        services.AddScoped<IHandler<AddDocumentAttachmentCommand, Dto.DocumentAttachmentDto>, AddDocumentAttachmentCommandHandler>();
        services.AddScoped<IHandler<DeleteDocumentAttachmentCommand, bool>, DeleteDocumentAttachmentCommandHandler>();
        services.AddScoped<IHandler<GetDocumentAttachmentsQuery, IReadOnlyList<Dto.DocumentAttachmentDto>>, GetDocumentAttachmentsQueryHandler>();
        services.AddScoped<IHandler<GetDocumentAttachmentContentQuery, Dto.DocumentAttachmentContentDto?>, GetDocumentAttachmentContentQueryHandler>();
        services.AddScoped<IHandler<GetReferenceDataItemsQuery, IReadOnlyList<Dto.ReferenceDataItemDto>>, GetReferenceDataItemsQueryHandler>();
        services.AddScoped<IHandler<SaveReferenceDataItemCommand, Dto.ReferenceDataItemDto>, SaveReferenceDataItemCommandHandler>();
        services.AddScoped<IHandler<DeleteReferenceDataItemCommand, bool>, DeleteReferenceDataItemCommandHandler>();
        services.AddScoped<IHandler<SavePaymentTermCommand, Dto.PaymentTermDto>, SavePaymentTermCommandHandler>();
        services.AddScoped<IHandler<DeletePaymentTermCommand, bool>, DeletePaymentTermCommandHandler>();
        services.AddScoped<IHandler<SavePaymentMethodCommand, Dto.PaymentMethodDto>, SavePaymentMethodCommandHandler>();
        services.AddScoped<IHandler<DeletePaymentMethodCommand, bool>, DeletePaymentMethodCommandHandler>();
        services.AddScoped<IHandler<SaveWarehouseCommand, Dto.WarehouseDto>, SaveWarehouseCommandHandler>();
        services.AddScoped<IHandler<DeleteWarehouseCommand, bool>, DeleteWarehouseCommandHandler>();
        services.AddScoped<IHandler<DeleteCommercialDocumentCommand, bool>, DeleteCommercialDocumentCommandHandler>();
        services.AddScoped<IHandler<DeleteProductCommand, bool>, DeleteProductCommandHandler>();
        services.AddScoped<IHandler<DeleteThirdCommand, bool>, DeleteThirdCommandHandler>();
        services.AddScoped<IHandler<CreateWarehouseCommand, Dto.WarehouseDto>, CreateWarehouseCommandHandler>();
        services.AddScoped<IHandler<GetWarehousesQuery, IReadOnlyList<Dto.WarehouseDto>>, GetWarehousesQueryHandler>();
        services.AddScoped<IHandler<CreatePaymentTermCommand, Dto.PaymentTermDto>, CreatePaymentTermCommandHandler>();
        services.AddScoped<IHandler<GetPaymentTermsQuery, IReadOnlyList<Dto.PaymentTermDto>>, GetPaymentTermsQueryHandler>();
        services.AddScoped<IHandler<CreatePaymentMethodCommand, Dto.PaymentMethodDto>, CreatePaymentMethodCommandHandler>();
        services.AddScoped<IHandler<GetPaymentMethodsQuery, IReadOnlyList<Dto.PaymentMethodDto>>, GetPaymentMethodsQueryHandler>();
        services.AddScoped<IHandler<CreateNumberingPolicyCommand, Dto.NumberingPolicyDto>, CreateNumberingPolicyCommandHandler>();
        services.AddScoped<IHandler<GetNumberingPoliciesQuery, IReadOnlyList<Dto.NumberingPolicyDto>>, GetNumberingPoliciesQueryHandler>();
        services.AddScoped<IHandler<GetNumberingSettingsQuery, IReadOnlyList<Dto.NumberingSettingDto>>, GetNumberingSettingsQueryHandler>();
        services.AddScoped<IHandler<SaveNumberingPrefixCommand, Dto.NumberingSettingDto>, SaveNumberingPrefixCommandHandler>();
        services.AddScoped<IHandler<CreateRoleCommand, Dto.RoleDto>, CreateRoleCommandHandler>();
        services.AddScoped<IHandler<GetRolesQuery, IReadOnlyList<Dto.RoleDto>>, GetRolesQueryHandler>();
        services.AddScoped<IHandler<CreateUserCommand, Dto.UserDto>, CreateUserCommandHandler>();
        services.AddScoped<IHandler<GetUsersQuery, IReadOnlyList<Dto.UserDto>>, GetUsersQueryHandler>();
        services.AddScoped<IHandler<CreateStockMovementCommand, Dto.StockMovementDto>, CreateStockMovementCommandHandler>();
        services.AddScoped<IHandler<GetStockMovementsQuery, IReadOnlyList<Dto.StockMovementListItemDto>>, GetStockMovementsQueryHandler>();
        services.AddScoped<IHandler<GetInventoryBalancesQuery, IReadOnlyList<Dto.InventoryBalanceDto>>, GetInventoryBalancesQueryHandler>();
        services.AddScoped<IHandler<GetInventorySheetQuery, Dto.InventorySheetDto>, GetInventorySheetQueryHandler>();
        services.AddScoped<IHandler<RegularizeStockCommand, Dto.StockRegularizationDto>, RegularizeStockCommandHandler>();
        services.AddScoped<IHandler<RegisterPaymentCommand, Dto.PaymentDto>, RegisterPaymentCommandHandler>();
        services.AddScoped<IHandler<SettleInvoicesCommand, Dto.PaymentDto>, SettleInvoicesCommandHandler>();
        services.AddScoped<IHandler<ValidatePaymentCommand, Dto.PaymentDto>, ValidatePaymentCommandHandler>();
        services.AddScoped<IHandler<CancelPaymentCommand, Dto.PaymentDto>, CancelPaymentCommandHandler>();
        services.AddScoped<IHandler<AllocatePaymentCommand, Dto.PaymentDto>, AllocatePaymentCommandHandler>();
        services.AddScoped<IHandler<CancelPaymentAllocationCommand, Dto.PaymentDto>, CancelPaymentAllocationCommandHandler>();
        services.AddScoped<IHandler<GetPaymentsQuery, IReadOnlyList<Dto.PaymentDto>>, GetPaymentsQueryHandler>();
        services.AddScoped<IHandler<GetPaymentByIdQuery, Dto.PaymentDto?>, GetPaymentByIdQueryHandler>();
        services.AddScoped<IHandler<GetOpenItemsQuery, IReadOnlyList<Dto.OpenItemDto>>, GetOpenItemsQueryHandler>();
        services.AddScoped<IHandler<GetDocumentLinesReportQuery, IReadOnlyList<Dto.DocumentLineReportRowDto>>, GetDocumentLinesReportQueryHandler>();
        services.AddScoped<IHandler<GetInvoicesReportQuery, IReadOnlyList<Dto.InvoiceReportRowDto>>, GetInvoicesReportQueryHandler>();
        services.AddScoped<IHandler<GetPaymentsReportQuery, IReadOnlyList<Dto.PaymentReportRowDto>>, GetPaymentsReportQueryHandler>();
        services.AddScoped<IHandler<GetReportLookupsQuery, Dto.ReportLookupsDto>, GetReportLookupsQueryHandler>();
        services.AddScoped<IHandler<GetDashboardQuery, Dto.DashboardDto>, GetDashboardQueryHandler>();
        services.AddScoped<IHandler<GetDashboardChartsQuery, Dto.DashboardChartsDto>, GetDashboardChartsQueryHandler>();
        services.AddScoped<IHandler<GetAccountingExportQuery, Dto.AccountingExportDto>, GetAccountingExportQueryHandler>();
        services.AddScoped<IHandler<GetVatDeductionsQuery, Dto.VatDeductionStatementDto>, GetVatDeductionsQueryHandler>();
        services.AddScoped<IHandler<GetCommissionRatesQuery, Dto.CommissionRatesDto>, GetCommissionRatesQueryHandler>();
        services.AddScoped<IHandler<SaveCommissionRateCommand, Dto.CommissionRateDto>, SaveCommissionRateCommandHandler>();
        services.AddScoped<IHandler<DeleteCommissionRateCommand, bool>, DeleteCommissionRateCommandHandler>();
        services.AddScoped<IHandler<GetCommissionsReportQuery, IReadOnlyList<Dto.CommissionReportRowDto>>, GetCommissionsReportQueryHandler>();
        services.AddScoped<IHandler<GetOrderBacklogQuery, IReadOnlyList<Dto.OrderBacklogRowDto>>, GetOrderBacklogQueryHandler>();
        services.AddScoped<IHandler<GetReplenishmentQuery, Dto.ReplenishmentDto>, GetReplenishmentQueryHandler>();
        services.AddScoped<IHandler<GetCounterLookupsQuery, Dto.CounterLookupsDto>, GetCounterLookupsQueryHandler>();
        services.AddScoped<IHandler<RecordCounterSaleCommand, Dto.CounterSaleDto>, RecordCounterSaleCommandHandler>();
        services.AddScoped<IHandler<GlobalSearchQuery, IReadOnlyList<Dto.GlobalSearchResultDto>>, GlobalSearchQueryHandler>();
        services.AddScoped<IHandler<GetProductByIdQuery, Dto.ProductDto?>, GetProductByIdQueryHandler>();
        services.AddScoped<IHandler<GetAuditLogQuery, IReadOnlyList<Dto.AuditEntryDto>>, GetAuditLogQueryHandler>();
        services.AddScoped<IHandler<GetPromotionsQuery, Dto.PromotionsDto>, GetPromotionsQueryHandler>();
        services.AddScoped<IHandler<SavePromotionCommand, Dto.PromotionDto>, SavePromotionCommandHandler>();
        services.AddScoped<IHandler<DeletePromotionCommand, bool>, DeletePromotionCommandHandler>();
        services.AddScoped<IHandler<GetReminderCandidatesQuery, IReadOnlyList<Dto.ReminderCandidateDto>>, GetReminderCandidatesQueryHandler>();
        services.AddScoped<IHandler<RecordPaymentReminderCommand, bool>, RecordPaymentReminderCommandHandler>();
        // Backup and restore commands are registered like any other handler, so the wrapping pass
        // gives them the same logging, authorization and audit layers.
        services.AddScoped<IHandler<BackupDatabaseCommand, Dto.DatabaseBackupDto>, BackupDatabaseCommandHandler>();
        services.AddScoped<IHandler<RestoreDatabaseCommand, Dto.DatabaseRestoreDto>, RestoreDatabaseCommandHandler>();
        services.AddScoped<IHandler<BackupCompanyCommand, Dto.CompanyBackupDto>, BackupCompanyCommandHandler>();
        services.AddScoped<IHandler<PreviewCompanyRestoreQuery, Dto.CompanyRestorePreviewDto>, PreviewCompanyRestoreQueryHandler>();
        services.AddScoped<IHandler<RestoreCompanyCommand, Dto.CompanyRestoreDto>, RestoreCompanyCommandHandler>();

        // The filter keeps only generic service types whose open definition is exactly
        // `IHandler<,>`; non-generic services and other generics are left as registered. `ToArray`
        // takes a snapshot, which matters for two reasons. The loop removes and adds descriptors,
        // and enumerating the live collection while changing it would throw. Without the snapshot,
        // the factory descriptors added here could also be visited again.
        var registrations = services
            .Where(d => d.ServiceType.IsGenericType && d.ServiceType.GetGenericTypeDefinition() == typeof(IHandler<,>))
            .ToArray();

        // Each registration is processed independently. Its removal and re-add leave the other
        // descriptors' relative order unchanged, so if a service type were registered twice, the
        // last one added would still be the one resolved.
        foreach (var registration in registrations)
        {
            // A descriptor made from a factory or an instance has a null `ImplementationType`. No
            // concrete class can be built for it, so the pass stops with an exception rather than
            // leaving an undecorated handler behind.
            var implementation = registration.ImplementationType
                ?? throw new InvalidOperationException("A handler implementation type is required.");

            // Removing the original descriptor means resolving the interface, alone or as part of
            // an enumerable, never returns an undecorated handler. The re-added descriptor is
            // always scoped, whatever lifetime the removed one had.
            services.Remove(registration);
            // The lambda captures this iteration's `registration` and `implementation`. C# gives
            // each `foreach` iteration its own variable, so every factory builds the types it was
            // created for. Because the descriptor is scoped, the factory runs once per scope and
            // service type, and the whole chain is then reused within that scope.
            services.AddScoped(registration.ServiceType, provider =>
            {
                // The concrete handler is built with `ActivatorUtilities` rather than resolved,
                // because only the interface is registered. Its constructor parameters are filled
                // from the provider, so a dependency missing from the container fails here, at
                // resolution time.
                var handler = ActivatorUtilities.CreateInstance(provider, implementation);
                // These are the runtime type arguments of the interface. For
                // `IHandler<GetThirdByIdQuery, Dto.ThirdDto?>` they are `GetThirdByIdQuery` and
                // `Dto.ThirdDto`. The nullable reference annotation has no runtime type, so the
                // decorators are closed over `ThirdDto`.
                var typeArguments = registration.ServiceType.GenericTypeArguments;
                // The inner handler is passed as an explicit argument. `ActivatorUtilities`
                // matches it to a constructor parameter by type and takes the decorator's
                // remaining parameters from the provider.
                var audited = ActivatorUtilities.CreateInstance(
                    provider,
                    typeof(AuditDecorator<,>).MakeGenericType(typeArguments),
                    handler);
                // The authorization layer receives the audit layer as its inner handler. This puts
                // authorization outside audit and farther from the real handler.
                var authorized = ActivatorUtilities.CreateInstance(
                    provider,
                    typeof(AuthorizationDecorator<,>).MakeGenericType(typeArguments),
                    audited);
                // `GetService` returns null when logging was never registered. `NullLoggerFactory`
                // lets the chain still build in that case, with log calls discarded. The category
                // string is fixed, so entries from every handler share one logger category instead
                // of one per handler type.
                var loggerFactory = provider.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance;
                // The logging decorator is the outermost layer and is the object the container
                // hands out for the interface. `ActivatorUtilities` returns `object` and the
                // factory signature accepts it, so a decorator that did not implement the matching
                // `IHandler<,>` would only fail when resolved.
                return ActivatorUtilities.CreateInstance(
                    provider,
                    typeof(HandlerLoggingDecorator<,>).MakeGenericType(typeArguments),
                    authorized,
                    loggerFactory.CreateLogger("SmartManagement.Handlers"));
            });
        }

        // Returns the same collection so the host can keep chaining registration calls.
        return services;
    }
}
