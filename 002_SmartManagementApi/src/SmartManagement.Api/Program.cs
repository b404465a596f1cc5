using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Options;
using Serilog;
using SmartManagement.Api;
using SmartManagement.Api.Security;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Security;
using SmartManagement.Infrastructure;
using SmartManagement.Domain.Enums;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = SystemApiHost.ResolveContentRootPath(args)
});
var api = builder.Configuration.GetSection(ApiOptions.SectionName).Get<ApiOptions>() ?? new ApiOptions();
Directory.CreateDirectory(api.GetBackupDirectoryPath(builder.Environment.ContentRootPath));
builder.Host.UseWindowsService(options => options.ServiceName = ApiOptions.WindowsServiceName);

builder.Host.UseSerilog((context, loggerConfiguration) =>
{
    loggerConfiguration
        .ReadFrom.Configuration(context.Configuration)
        .Enrich.FromLogContext()
        .WriteTo.Console();
});

builder.Services.AddSingleton<ICompanyScopeProvider>(serviceProvider => new CompanyScopeResolver(api.CompanyId));
builder.Services.AddSingleton<ICompanyScopeSelector>(serviceProvider => new CompanyScopeSelector(serviceProvider.GetRequiredService<ICompanyRepository>()));
builder.Services.AddApplication();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddScoped<IWarehouseLineSeeder, WarehouseLineSeeder>();
builder.Services.AddSingleton<ISecurityOperationContext, SecurityOperationContext>();
builder.Services.AddSingleton<IAuditLogContext, AuditLogContext>();
builder.Services.AddScoped<IAccountService, AccountService>();
builder.Services.AddScoped<SmartManagement.Application.Security.IPasswordService, Pbkdf2PasswordService>();
builder.Services.AddOptions<AuthenticationOptions>().Bind(builder.Configuration.GetSection(AuthenticationOptions.SectionName));
builder.Services.AddSingleton<IConfigureOptions<AuthenticationOptions>, AuthenticationOptionsInitializer>();
builder.Services.AddSingleton<IAuthenticationOptionsStore, AuthenticationOptionsStore>();
builder.Services.AddSingleton<ISecurityThrottle, DatabaseSecurityThrottle>();
builder.Services.AddOpenApi();
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddPolicy(SecurityRateLimiting.AccountPolicy, context =>
        RateLimitPartition.GetFixedWindowLimiter(
            context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = SecurityRateLimiting.AccountPermitLimit,
                Window = SecurityRateLimiting.Window,
                QueueLimit = 0,
                AutoReplenishment = true
            }));
});

var app = builder.Build();

app.MapOpenApi();
app.UseHttpsRedirection();
app.UseAuthentication();
app.UseRateLimiter();
app.UseMiddleware<SystemHostValidator>();
app.UseMiddleware<CompanyScopeGuard>();
app.UseMiddleware<AuthorizationGuard>();
app.Use(async (HttpContext context, RequestDelegate next) =>
{
    var headers = context.Response.Headers;
    headers["Referrer-Policy"] = "no-referrer";
    headers["X-Content-Type-Options"] = "nosniff";
    headers["X-Frame-Options"] = "DENY";
    headers["Content-Security-Policy"] = "frame-ancestors 'none'; object-src 'none'";
    headers.CacheControl = "no-store";
    headers.Pragma = "no-cache";
    await next(context);
});

var accountsGroup = app.MapGroup("/api/accounts");

accountsGroup.MapPost("/login", (LoginRequest request, IAccountService service, CancellationToken ct) => service.LoginAsync(request, ct))
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapPost("/logout", (IAccountService service, CancellationToken ct) => service.LogoutAsync(ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapGet("/me", (IAccountService service, CancellationToken ct) => service.GetCurrentAsync(ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapPost("/me/password", (ChangePasswordRequest request, IAccountService service, CancellationToken ct) => service.ChangeOwnPasswordAsync(request, ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);

var securityGroup = app.MapGroup("/api/security").RequireAuthorization();
securityGroup.MapGet("/accounts", (IAccountService service, CancellationToken ct) => service.GetAccountsAsync(ct));
securityGroup.MapPost("/accounts", (SaveAccountRequest request, IAccountService service, CancellationToken ct) => service.SaveAccountAsync(request, ct));
securityGroup.MapPost("/accounts/{id:guid}/reset-password", (Guid id, IAccountService service, CancellationToken ct) => service.ResetPasswordAsync(id, ct));

var coreGroup = app.MapGroup("/api").RequireAuthorization();
coreGroup.MapGet("/companies", (IHandler<GetCompaniesQuery, IReadOnlyList<CompanyDto>> handler) => handler.HandleAsync(new GetCompaniesQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/companies", (IHandler<CreateCompanyCommand, CompanyDto> handler, CreateCompanyCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPut("/companies/{id:guid}", (Guid id, IHandler<UpdateCompanyCommand, CompanyDto> handler, UpdateCompanyCommand command) => handler.HandleAsync(command with { CompanyId = id }).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/backup", async (IHandler<BackupCompanyCommand, CompanyBackupDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new BackupCompanyCommand(), ct);
    return result.Match(value => (IResult)Results.Json(value), Results.UnprocessableEntity);
}).RequireAuthorization();
coreGroup.MapPost("/restore/preview", async (CompanyArchiveContentRequest request, IHandler<PreviewCompanyRestoreQuery, CompanyRestorePreviewDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new PreviewCompanyRestoreQuery(request.Archive), ct);
    return result.Match(value => (IResult)Results.Json(value), Results.UnprocessableEntity);
}).RequireAuthorization();
coreGroup.MapPost("/restore", async (CompanyArchiveContentRequest request, IHandler<RestoreCompanyCommand, CompanyRestoreDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new RestoreCompanyCommand(request.Archive), ct);
    return result.Match(value => (IResult)Results.Json(value), Results.UnprocessableEntity);
}).RequireAuthorization();
coreGroup.MapGet("/thirds", (ThirdType? type, IHandler<GetThirdsQuery, IReadOnlyList<ThirdDto>> handler) => handler.HandleAsync(new GetThirdsQuery(type)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/thirds/card-lookups", (ThirdType type, IHandler<GetThirdCardLookupsQuery, ThirdCardLookupsDto> handler) => handler.HandleAsync(new GetThirdCardLookupsQuery(type)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/thirds", (IHandler<CreateThirdCommand, ThirdDto> handler, CreateThirdCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/thirds/import", async Task<Ok<ThirdImportResultDto>> (ImportThirdsCommand command, IHandler<ImportThirdsCommand, ThirdImportResultDto> handler, CancellationToken cancellationToken) =>
{
    var result = await handler.HandleAsync(command, cancellationToken);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapPut("/thirds/{id:guid}", (Guid id, IHandler<UpdateThirdCommand, ThirdDto> handler, UpdateThirdCommand command) => handler.HandleAsync(command with { ThirdId = id }).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/exercices", (IHandler<GetExercicesQuery, IReadOnlyList<ExerciceDto>> handler) => handler.HandleAsync(new GetExercicesQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/exercices", (IHandler<CreateExerciceCommand, ExerciceChangeDto> h, CreateExerciceCommand c) => h.HandleAsync(c).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/exercices/{id:guid}/close", (Guid id, IHandler<CloseExerciceCommand, ExerciceChangeDto> h, CloseExerciceRequest b) => h.HandleAsync(new CloseExerciceCommand(id, b.CarryOverPendingDocuments)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/exercices/{id:guid}/carry-over", (Guid id, IHandler<CarryOverPendingDocumentsCommand, int> h, CarryOverRequest b) => h.HandleAsync(new CarryOverPendingDocumentsCommand(id, b.TargetId)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/exercices/{id:guid}/pending-documents", (Guid id, IHandler<GetPendingDocumentCountQuery, int> h) => h.HandleAsync(new GetPendingDocumentCountQuery(id)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/products", (IHandler<GetProductsQuery, IReadOnlyList<ProductDto>> handler) => handler.HandleAsync(new GetProductsQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/products/card-lookups", (IHandler<GetProductCardLookupsQuery, ProductCardLookupsDto> handler) => handler.HandleAsync(new GetProductCardLookupsQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/products", (IHandler<CreateProductCommand, ProductDto> handler, CreateProductCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPut("/products/{id:guid}", async Task<Ok<ProductDto>> (Guid id, UpdateProductCommand command, IHandler<UpdateProductCommand, ProductDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command with { ProductId = id }, ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/products/{id:guid}/warehouses", async Task<Ok<IReadOnlyList<ProductWarehouseDto>>> (IHandler<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductWarehousesQuery(), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/products/{id:guid}/line-warehouses", async Task<Ok<IReadOnlyList<ProductWarehouseDto>>> (Guid id, IHandler<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductWarehousesQuery(ProductId: id), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapPut("/products/{id:guid}/warehouses", async Task<Ok<bool>> (Guid id, SaveProductWarehousesCommand command, IHandler<SaveProductWarehousesCommand, bool> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new SaveProductWarehousesCommand(command.Entries, id), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapPost("/products/import", async Task<Ok<ProductImportResultDto>> (ImportProductsCommand command, IHandler<ImportProductsCommand, ProductImportResultDto> handler, CancellationToken cancellationToken) =>
{
    var result = await handler.HandleAsync(command, cancellationToken);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/documents", (ThirdType type, IHandler<GetCommercialDocumentsQuery, IReadOnlyList<CommercialDocumentSummaryDto>> handler) => handler.HandleAsync(new GetCommercialDocumentsQuery(type)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/documents/card-lookups", (ThirdType type, IHandler<GetDocumentCardLookupsQuery, DocumentCardLookupsDto> handler) => handler.HandleAsync(new GetDocumentCardLookupsQuery(type)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/documents/{id:guid}", (Guid id, IHandler<GetCommercialDocumentQuery, CommercialDocumentDto> handler) => handler.HandleAsync(new GetCommercialDocumentQuery(id)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/documents", (IHandler<SaveCommercialDocumentCommand, CommercialDocumentDto> handler, SaveCommercialDocumentCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/documents/{id:guid}/status", (Guid id, IHandler<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto> handler, ChangeDocumentStatusRequest body) =>
    handler.HandleAsync(new ChangeCommercialDocumentStatusCommand(id, body.Status)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/documents/{id:guid}/transfer", (Guid id, IHandler<TransferCommercialDocumentCommand, CommercialDocumentDto> handler, TransferDocumentRequest body) =>
    handler.HandleAsync(new TransferCommercialDocumentCommand(id, body.Type, body.NewDocumentNumber)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/documents/group", (IHandler<GroupCommercialDocumentsCommand, CommercialDocumentDto> handler, GroupCommercialDocumentsCommand command) =>
    handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/documents/{id:guid}/history", async Task<Ok<IReadOnlyList<DocumentHistoryItemDto>>> (Guid id, IHandler<GetDocumentHistoryQuery, IReadOnlyList<DocumentHistoryItemDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetDocumentHistoryQuery(id), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/documents/{id:guid}/payments", (Guid id, IHandler<GetDocumentPaymentsQuery, DocumentPaymentsDto> handler) => handler.HandleAsync(new GetDocumentPaymentsQuery(id)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/documents/{id:guid}/attachments", (Guid id, IHandler<GetDocumentAttachmentsQuery, IReadOnlyList<DocumentAttachmentDto>> handler) => handler.HandleAsync(new GetDocumentAttachmentsQuery(id)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/documents/{id:guid}/attachments", async (Guid id, IHandler<AddDocumentAttachmentCommand, DocumentAttachmentDto> handler, [AsParameters] AddAttachmentRequest attachment) =>
{
    var command = new AddDocumentAttachmentCommand(id, attachment.File, attachment.OriginalFileName, attachment.ContentType, new MemoryStream(), attachment.Notes);
    await attachment.File.OpenReadStream().CopyToAsync(command.Content);
    return (await handler.HandleAsync(command)).Match(value => Results.Ok(value), Results.UnprocessableEntity);
}).DisableAntiforgery();
coreGroup.MapGet("/documents/{documentId:guid}/attachments/{attachmentId:guid}/download", (Guid attachmentId, IHandler<GetDocumentAttachmentContentQuery, DocumentAttachmentContentDto> handler) => handler.HandleAsync(new GetDocumentAttachmentContentQuery(attachmentId)).Match(value => Results.File(value.Content, value.ContentType, value.FileName), Results.UnprocessableEntity));
coreGroup.MapDelete("/documents/{documentId:guid}/attachments/{attachmentId:guid}", (Guid attachmentId, IHandler<DeleteDocumentAttachmentCommand, bool> handler) => handler.HandleAsync(new DeleteDocumentAttachmentCommand(attachmentId)).Match(value => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapGet("/reference-data/{category}", async (string category, IHandler<GetReferenceDataItemsQuery, IReadOnlyList<ReferenceDataItemDto>> handler) =>
{
    var result = await handler.HandleAsync(new GetReferenceDataItemsQuery(category == "item-families" ? "product-families" : category));
    return result.Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity);
});
coreGroup.MapPost("/reference-data/{category}", (IHandler<SaveReferenceDataItemCommand, ReferenceDataItemDto> handler, SaveReferenceDataItemCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapDelete("/reference-data/{category}/{id:guid}", (Guid id, IHandler<DeleteReferenceDataItemCommand, bool> handler) => handler.HandleAsync(new DeleteReferenceDataItemCommand(id)).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapGet("/warehouses", (IHandler<GetWarehousesQuery, IReadOnlyList<WarehouseDto>> handler) => handler.HandleAsync(new GetWarehousesQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/warehouses", (IHandler<SaveWarehouseCommand, WarehouseDto> handler, SaveWarehouseCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapDelete("/warehouses/{id:guid}", (Guid id, IHandler<DeleteWarehouseCommand, bool> handler) => handler.HandleAsync(new DeleteWarehouseCommand(id)).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapDelete("/documents/{id:guid}", (Guid id, IHandler<DeleteCommercialDocumentCommand, bool> handler, CancellationToken ct) => handler.HandleAsync(new DeleteCommercialDocumentCommand(id), ct).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapDelete("/products/{id:guid}", (Guid id, IHandler<DeleteProductCommand, bool> handler, CancellationToken ct) => handler.HandleAsync(new DeleteProductCommand(id), ct).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapDelete("/thirds/{id:guid}", (Guid id, IHandler<DeleteThirdCommand, bool> handler, CancellationToken ct) => handler.HandleAsync(new DeleteThirdCommand(id), ct).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapGet("/payment-terms", (IHandler<GetPaymentTermsQuery, IReadOnlyList<PaymentTermDto>> handler) => handler.HandleAsync(new GetPaymentTermsQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payment-terms", (IHandler<SavePaymentTermCommand, PaymentTermDto> handler, SavePaymentTermCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapDelete("/payment-terms/{id:guid}", (Guid id, IHandler<DeletePaymentTermCommand, bool> handler) => handler.HandleAsync(new DeletePaymentTermCommand(id)).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapGet("/payment-methods", (IHandler<GetPaymentMethodsQuery, IReadOnlyList<PaymentMethodDto>> handler) => handler.HandleAsync(new GetPaymentMethodsQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payment-methods", (IHandler<SavePaymentMethodCommand, PaymentMethodDto> handler, SavePaymentMethodCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapDelete("/payment-methods/{id:guid}", (Guid id, IHandler<DeletePaymentMethodCommand, bool> handler) => handler.HandleAsync(new DeletePaymentMethodCommand(id)).Match(_ => Results.NoContent(), Results.UnprocessableEntity));
coreGroup.MapGet("/numbering-policies", (IHandler<GetNumberingPoliciesQuery, IReadOnlyList<NumberingPolicyDto>> handler) => handler.HandleAsync(new GetNumberingPoliciesQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/numbering-counters", (IHandler<GetNumberingSettingsQuery, IReadOnlyList<NumberingSettingDto>> handler) => handler.HandleAsync(new GetNumberingSettingsQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/numbering-counters/{id:guid}/prefix", (IHandler<SaveNumberingPrefixCommand, NumberingSettingDto> handler, SaveNumberingPrefixCommand command) => handler.HandleAsync(command).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/numbering-policies", (IHandler<CreateNumberingPolicyCommand, NumberingPolicyDto> handler, CreateNumberingPolicyRequest request) => handler.HandleAsync(new CreateNumberingPolicyCommand(request.DocumentType, request.Prefix, request.FormatPattern, request.ResetPeriod)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/security/roles", (IHandler<GetRolesQuery, IReadOnlyList<RoleDto>> handler) => handler.HandleAsync(new GetRolesQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/security/roles", (IHandler<CreateRoleCommand, RoleDto> handler, CreateRoleRequest command) =>
    handler.HandleAsync(new CreateRoleCommand(command.Name)).Match(
        value => Results.Ok(value),
        Results.UnprocessableEntity));
coreGroup.MapGet("/security/users", (IHandler<GetUsersQuery, IReadOnlyList<UserDto>> handler) => handler.HandleAsync(new GetUsersQuery()).Match(value => Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/security/users", (IHandler<CreateUserCommand, UserDto> handler, CreateUserRequest command) => handler.HandleAsync(new CreateUserCommand(command.Name, command.Email)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
var inventoryGroup = app.MapGroup("/api/inventory").RequireAuthorization();
inventoryGroup.MapGet("/balances", (Guid warehouseId, IHandler<GetInventoryBalancesQuery, IReadOnlyList<InventoryBalanceDto>> handler) => handler.HandleAsync(new GetInventoryBalancesQuery(warehouseId)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
inventoryGroup.MapPost("/movements", (IHandler<CreateStockMovementCommand, StockMovementDto> handler, CreateStockMovementRequest request) => handler.HandleAsync(new CreateStockMovementCommand(request.Type, request.ItemId, request.SourceWarehouseId, request.DestinationWarehouseId, request.DocumentReference, request.SupplierReference, request.Quantity, request.Tariff, request.FreightCost, request.Reason)).Match(value => Results.Ok(value), Results.UnprocessableEntity));
inventoryGroup.MapGet("/movements", async Task<Ok<IReadOnlyList<StockMovementListItemDto>>> (DateTime? from, DateTime? to, StockMovementType? type, IHandler<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetStockMovementsQuery(from, to, type), ct);
    return TypedResults.Ok(result.Value);
});
inventoryGroup.MapGet("/sheets", async Task<Ok<InventorySheetDto>> (Guid warehouseId, IHandler<GetInventorySheetQuery, InventorySheetDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetInventorySheetQuery(warehouseId), ct);
    return TypedResults.Ok(result.Value);
});
inventoryGroup.MapPost("/regularize", async Task<Ok<StockRegularizationDto>> (RegularizeStockCommand command, IHandler<RegularizeStockCommand, StockRegularizationDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command, ct);
    return TypedResults.Ok(result.Value);
});
inventoryGroup.MapGet("/replenishment", async Task<Ok<ReplenishmentDto>> (IHandler<GetReplenishmentQuery, ReplenishmentDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetReplenishmentQuery(), ct);
    return TypedResults.Ok(result.Value);
});
var counterGroup = coreGroup.MapGroup("/counter");
counterGroup.MapPost("/sales", async Task<Ok<CounterSaleDto>> (RecordCounterSaleCommand command, IHandler<RecordCounterSaleCommand, CounterSaleDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command, ct);
    return TypedResults.Ok(result.Value);
}
);

counterGroup.MapGet("/lookups", async Task<Ok<CounterLookupsDto>> (IHandler<GetCounterLookupsQuery, CounterLookupsDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetCounterLookupsQuery(), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/search", async Task<Ok<IReadOnlyList<GlobalSearchResultDto>>> (string q, int? take, IHandler<GlobalSearchQuery, IReadOnlyList<GlobalSearchResultDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GlobalSearchQuery(q, take ?? 8), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/products/{id:guid}", async (Guid id, IHandler<GetProductByIdQuery, ProductDto?> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductByIdQuery(id), ct);
    return result.Match(value => value is null ? Results.NotFound() : Results.Ok(value), Results.UnprocessableEntity);
});
coreGroup.MapGet("/audit-log", async Task<Ok<IReadOnlyList<AuditEntryDto>>> (DateOnly from, DateOnly to, string? search, IHandler<GetAuditLogQuery, IReadOnlyList<AuditEntryDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetAuditLogQuery(from, to, search), ct);
    return TypedResults.Ok(result.Value);
});
coreGroup.MapGet("/payments", async (Guid? documentId, IHandler<GetPaymentsQuery, IReadOnlyList<PaymentDto>> handler) => (await handler.HandleAsync(new GetPaymentsQuery(documentId))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/payments/{id:guid}", async (Guid id, IHandler<GetPaymentByIdQuery, PaymentDto?> handler) => (await handler.HandleAsync(new GetPaymentByIdQuery(id))).Match(value => value is null ? Results.NotFound() : Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payments", async (IHandler<RegisterPaymentCommand, PaymentDto> handler, RegisterPaymentRequest request) => (await handler.HandleAsync(new RegisterPaymentCommand(request.Kind, request.Mode, request.PaymentDate, request.Amount, request.PartyId, request.DocumentId, request.AccountLedger, request.CounterAccount, request.Reference, request.Description, request.Notes))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payments/settle", async (SettleInvoicesCommand command, IHandler<SettleInvoicesCommand, PaymentDto> handler, CancellationToken ct) => (await handler.HandleAsync(command, ct)).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payments/{id:guid}/validate", async (Guid id, IHandler<ValidatePaymentCommand, PaymentDto> handler) => (await handler.HandleAsync(new ValidatePaymentCommand(id))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payments/{id:guid}/cancel", async (Guid id, IHandler<CancelPaymentCommand, PaymentDto> handler) => (await handler.HandleAsync(new CancelPaymentCommand(id))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapPost("/payments/{id:guid}/allocations", async (Guid id, IHandler<AllocatePaymentCommand, PaymentDto> handler, AllocatePaymentRequest request) => (await handler.HandleAsync(new AllocatePaymentCommand(id, request.DocumentSettlements))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapDelete("/payments/{id:guid}/allocations/{allocationId:guid}", async (Guid id, Guid allocationId, IHandler<CancelPaymentAllocationCommand, PaymentDto> handler) => (await handler.HandleAsync(new CancelPaymentAllocationCommand(id, allocationId))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
coreGroup.MapGet("/third-accounts/{id:guid}/open-items", async (Guid id, IHandler<GetOpenItemsQuery, IReadOnlyList<OpenItemDto>> handler) => (await handler.HandleAsync(new GetOpenItemsQuery(id))).Match(value => (IResult)Results.Ok(value), Results.UnprocessableEntity));
app.MapGet("/api/health", () => Results.Ok(new { status = "ok", service = "SmartManagement.Api" }));
var lookupGroup = coreGroup.MapGroup("/lookups");
lookupGroup.MapGet("/products", async Task<Ok<PagedResult<ProductDto>>> (int? page, int? pageSize, string? sortBy, string? sortDirection, bool? includeArchived, ProductStatus? status, IHandler<BrowseProductsQuery, PagedResult<ProductDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(page ?? 1, pageSize ?? 25, sortBy, sortDirection, includeArchived ?? false, status), ct)).Value));
lookupGroup.MapGet("/thirds", async Task<Ok<PagedResult<ThirdDto>>> (int? page, int? pageSize, string? sortBy, string? sortDirection, bool? includeArchived, ThirdType type, IHandler<BrowseThirdsQuery, PagedResult<ThirdDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(page ?? 1, pageSize ?? 25, sortBy, sortDirection, includeArchived ?? false, type), ct)).Value));
lookupGroup.MapGet("/documents", async Task<Ok<PagedResult<CommercialDocumentSummaryDto>>> (int? page, int? pageSize, string? sortBy, string? sortDirection, bool? includeArchived, ThirdType type, DocumentType? documentType, DocumentStatus? status, Guid? exerciceId, IHandler<BrowseDocumentsQuery, PagedResult<CommercialDocumentSummaryDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(page ?? 1, pageSize ?? 25, sortBy, sortDirection, includeArchived ?? false, type, documentType, status, exerciceId), ct)).Value));
lookupGroup.MapGet("/products/search", async Task<Ok<IReadOnlyList<DocumentProductDto>>> (string? q, Guid? categoryId, bool? activeOnly, Guid[]? excludedIds, bool? serviceOnly, IHandler<SearchProductsQuery, IReadOnlyList<DocumentProductDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(q, categoryId, activeOnly ?? true, excludedIds, serviceOnly), ct)).Value));
lookupGroup.MapGet("/thirds/search", async Task<Ok<IReadOnlyList<DocumentThirdDto>>> (ThirdType type, string? q, Guid? accountId, bool? activeOnly, Guid? categoryId, IHandler<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(q, type, accountId, activeOnly ?? true, categoryId), ct)).Value));
lookupGroup.MapGet("/thirds/{id:guid}/historical-document", async (Guid id, IHandler<GetThirdByIdQuery, ThirdDto?> handler, CancellationToken ct) => (await handler.HandleAsync(new(id), ct)) switch { { IsSuccess: true, Value: not null } q => Results.Ok(q.Value), { IsSuccess: true } => Results.NotFound(), var r => Results.UnprocessableEntity(r.Error) });
var reportGroup = coreGroup.MapGroup("/reports");
reportGroup.MapGet("/document-lines", async Task<Ok<IReadOnlyList<DocumentLineReportRowDto>>> ([AsParameters] GetDocumentLinesReportQuery query, IHandler<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
reportGroup.MapGet("/invoices", async Task<Ok<IReadOnlyList<InvoiceReportRowDto>>> ([AsParameters] GetInvoicesReportQuery query, IHandler<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
reportGroup.MapGet("/payments", async Task<Ok<IReadOnlyList<PaymentReportRowDto>>> ([AsParameters] GetPaymentsReportQuery query, IHandler<GetPaymentsReportQuery, IReadOnlyList<PaymentReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
reportGroup.MapGet("/lookups", async Task<Ok<ReportLookupsDto>> (IHandler<GetReportLookupsQuery, ReportLookupsDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(), ct)).Value));
coreGroup.MapGet("/dashboard", async Task<Ok<DashboardDto>> (IHandler<GetDashboardQuery, DashboardDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(), ct)).Value));
var reportingGroup = coreGroup.MapGroup("/reporting");
reportingGroup.MapGet("/accounting-export", async Task<Ok<AccountingExportDto>> ([AsParameters] GetAccountingExportQuery query, IHandler<GetAccountingExportQuery, AccountingExportDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
coreGroup.MapGet("/commissions/rates", async Task<Ok<CommissionRatesDto>> (IHandler<GetCommissionRatesQuery, CommissionRatesDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(), ct)).Value));
coreGroup.MapPost("/commissions/rates", async Task<Ok<CommissionRateDto>> (SaveCommissionRateCommand command, IHandler<SaveCommissionRateCommand, CommissionRateDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(command, ct)).Value));
coreGroup.MapDelete("/commissions/rates/{id:guid}", async (Guid id, IHandler<DeleteCommissionRateCommand, bool> handler, CancellationToken ct) => (await handler.HandleAsync(new(id), ct)).IsSuccess ? Results.NoContent() : Results.UnprocessableEntity());
coreGroup.MapGet("/promotions", async Task<Ok<PromotionsDto>> (IHandler<GetPromotionsQuery, PromotionsDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(), ct)).Value));
coreGroup.MapPost("/promotions", async Task<Ok<PromotionDto>> (SavePromotionCommand command, IHandler<SavePromotionCommand, PromotionDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(command, ct)).Value));
coreGroup.MapDelete("/promotions/{id:guid}", async (Guid id, IHandler<DeletePromotionCommand, bool> handler, CancellationToken ct) => (await handler.HandleAsync(new(id), ct)).IsSuccess ? Results.NoContent() : Results.UnprocessableEntity());
coreGroup.MapGet("/reports/commissions", async Task<Ok<IReadOnlyList<CommissionReportRowDto>>> ([AsParameters] GetCommissionsReportQuery query, IHandler<GetCommissionsReportQuery, IReadOnlyList<CommissionReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
coreGroup.MapGet("/reports/order-backlog", async Task<Ok<IReadOnlyList<OrderBacklogRowDto>>> ([AsParameters] GetOrderBacklogQuery query, IHandler<GetOrderBacklogQuery, IReadOnlyList<OrderBacklogRowDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
coreGroup.MapGet("/reports/vat-deductions", async Task<Ok<VatDeductionStatementDto>> (int year, int month, int trimester, decimal? prorataPercent, IHandler<GetVatDeductionsQuery, VatDeductionStatementDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(year, month, trimester, prorataPercent), ct)).Value));
coreGroup.MapGet("/reminders/candidates", async Task<Ok<IReadOnlyList<ReminderCandidateDto>>> (DateOnly? asOf, IHandler<GetReminderCandidatesQuery, IReadOnlyList<ReminderCandidateDto>> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(new(asOf), ct)).Value));
coreGroup.MapPost("/reminders/record", async Task<Ok<bool>> (RecordPaymentReminderCommand command, IHandler<RecordPaymentReminderCommand, bool> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(command, ct)).Value));
coreGroup.MapGet("/dashboard/charts", async Task<Ok<DashboardChartsDto>> ([AsParameters] GetDashboardChartsQuery query, IHandler<GetDashboardChartsQuery, DashboardChartsDto> handler, CancellationToken ct) => TypedResults.Ok((await handler.HandleAsync(query, ct)).Value));
await app.RunAsync();
public partial class Program;
