using SmartManagement.Application.Commands;
using SmartManagement.Application.Queries;

namespace SmartManagement.Application.Security;

/// <summary>
/// Table centrale des permissions : associe chaque requête et chaque commande à un
/// module et à un droit. Toute requête/commande non répertoriée est refusée tant
/// qu'elle n'est pas classée ici (échec fermé).
/// </summary>
public static class PermissionRules
{
    /// <summary>
    /// Lecture = interroger sans modifier. Modification = Enregistrer (création ou mise
    /// à jour d'une fiche ou d'un document). Suppression = retirer (une ligne ou un
    /// document annulé). Le dashboard et la recherche globale exigent seulement la
    /// lecture des Documents.
    /// </summary>
    public static (SecurityModule Module, AccessRight Right) For(object input) => input switch
    {
        BrowseProductsQuery or GetProductsQuery or GetProductCardLookupsQuery
            or GetProductWarehousesQuery or GetProductByIdQuery
            => (SecurityModule.Products, AccessRight.Read),
        CreateProductCommand or UpdateProductCommand or SaveProductWarehousesCommand
            or ImportProductsCommand
            => (SecurityModule.Products, AccessRight.Modify),
        DeleteProductCommand
            => (SecurityModule.Products, AccessRight.Delete),

        BrowseThirdsQuery or GetThirdsQuery or GetThirdByIdQuery or GetThirdCardLookupsQuery
            => (SecurityModule.Thirds, AccessRight.Read),
        CreateThirdCommand or UpdateThirdCommand or ImportThirdsCommand
            => (SecurityModule.Thirds, AccessRight.Modify),
        DeleteThirdCommand
            => (SecurityModule.Thirds, AccessRight.Delete),

        BrowseDocumentsQuery or GetCommercialDocumentsQuery or GetCommercialDocumentQuery
            or GetDocumentCardLookupsQuery or GetDocumentHistoryQuery
            or GetDocumentAttachmentsQuery or GetDocumentAttachmentContentQuery
            or SearchProductsQuery or SearchThirdsQuery
            or GetCounterLookupsQuery
            => (SecurityModule.Documents, AccessRight.Read),
        SaveCommercialDocumentCommand or AddDocumentAttachmentCommand
            => (SecurityModule.Documents, AccessRight.Modify),
        DeleteDocumentAttachmentCommand or DeleteCommercialDocumentCommand
            => (SecurityModule.Documents, AccessRight.Delete),
        // Annuler retire le document de la liste (statut Cancelled) : comme la
        // suppression, c'est un retrait, pas une action de validation.
        ChangeCommercialDocumentStatusCommand { Action: DocumentAction.Cancel }
            => (SecurityModule.Documents, AccessRight.Delete),
        ChangeCommercialDocumentStatusCommand or TransferCommercialDocumentCommand
            or GroupCommercialDocumentsCommand or RecordCounterSaleCommand
            => (SecurityModule.Documents, AccessRight.Validate),

        GetDocumentPaymentsQuery or GetPaymentsQuery or GetPaymentByIdQuery
            or GetOpenItemsQuery or GetReminderCandidatesQuery
            => (SecurityModule.Payments, AccessRight.Read),
        RegisterPaymentCommand or SettleInvoicesCommand or RecordPaymentReminderCommand
            => (SecurityModule.Payments, AccessRight.Modify),
        ValidatePaymentCommand or AllocatePaymentCommand
            => (SecurityModule.Payments, AccessRight.Validate),
        CancelPaymentCommand or CancelPaymentAllocationCommand
            => (SecurityModule.Payments, AccessRight.Delete),

        GetStockMovementsQuery or GetInventoryBalancesQuery or GetInventorySheetQuery
            or GetReplenishmentQuery
            => (SecurityModule.Stock, AccessRight.Read),
        CreateStockMovementCommand
            => (SecurityModule.Stock, AccessRight.Modify),
        RegularizeStockCommand
            => (SecurityModule.Stock, AccessRight.Validate),

        GetReferenceDataItemsQuery or GetWarehousesQuery or GetPaymentTermsQuery
            or GetPaymentMethodsQuery or GetNumberingPoliciesQuery
            or GetNumberingSettingsQuery or GetExercicesQuery or GetPendingDocumentCountQuery
            or GetCommissionRatesQuery or GetPromotionsQuery
            => (SecurityModule.Parameters, AccessRight.Read),
        SaveReferenceDataItemCommand or SavePaymentTermCommand or SavePaymentMethodCommand
            or SaveWarehouseCommand or SaveNumberingPrefixCommand
            or CreateWarehouseCommand or CreatePaymentTermCommand
            or CreatePaymentMethodCommand or CreateNumberingPolicyCommand
            or CreateExerciceCommand
            or SaveCommissionRateCommand or SavePromotionCommand
            => (SecurityModule.Parameters, AccessRight.Modify),
        // Clôturer un exercice ou reporter ses documents est une action de contrôle,
        // pas une saisie ordinaire : refusée à qui ne détient que Modifier.
        CloseExerciceCommand or CarryOverPendingDocumentsCommand
            => (SecurityModule.Parameters, AccessRight.Validate),

        DeleteReferenceDataItemCommand or DeletePaymentTermCommand
            or DeletePaymentMethodCommand or DeleteWarehouseCommand
            or DeleteCommissionRateCommand or DeletePromotionCommand
            => (SecurityModule.Parameters, AccessRight.Delete),

        GetDocumentLinesReportQuery or GetInvoicesReportQuery
            or GetPaymentsReportQuery or GetReportLookupsQuery
            or GetDashboardChartsQuery or GetAccountingExportQuery or GetVatDeductionsQuery
            or GetCommissionsReportQuery or GetOrderBacklogQuery
            => (SecurityModule.Reports, AccessRight.Read),

        GetDashboardQuery or GlobalSearchQuery
            => (SecurityModule.Documents, AccessRight.Read),

        _ => throw new AccessDeniedException("Cette opération est réservée à l'administrateur.")
    };
}
