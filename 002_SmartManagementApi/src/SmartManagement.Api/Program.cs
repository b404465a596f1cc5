/*
 * Hosts the SmartManagement HTTP API, which can also run as a Windows service. It reads
 * ApiOptions, sets up logging, dependency injection, options and a rate limiter, initializes the
 * infrastructure, then builds the middleware pipeline and maps minimal-API endpoints. A request
 * passes the exception handler, the rate limiter, the three guard middlewares and a
 * security-header step before it reaches an endpoint. Most endpoints get an IHandler<TRequest,
 * TResult> from the container, build the request from the route, query or JSON body, and turn the
 * result into 200, 204 or 404. Endpoints catch nothing themselves; failures rise to the single
 * exception handler, which maps them to ProblemDetails.
 */
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Diagnostics;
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
using SmartManagement.Infrastructure.Security;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Exceptions;

// The content root comes from SystemApiHost.ResolveContentRootPath(args) instead of the default.
// WebApplicationBuilder reads its appsettings files from this root, and the backup directory below
// is computed relative to it.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = SystemApiHost.ResolveContentRootPath(args)
});
// ApiOptions is read once at startup, and the registrations below capture it. A missing section
// falls back to a default ApiOptions, so later uses of api never see null.
var api = builder.Configuration.GetSection(ApiOptions.SectionName).Get<ApiOptions>() ?? new ApiOptions();
// Directory.CreateDirectory does nothing when the folder already exists, so only the first start
// creates it. It runs before the host is built, so the backup directory exists before any request
// arrives.
Directory.CreateDirectory(api.GetBackupDirectoryPath(builder.Environment.ContentRootPath));
// UseWindowsService changes lifetime and logging only when the Windows service manager starts the
// process. Started from a console, the host behaves as a normal one.
builder.Host.UseWindowsService(options => options.ServiceName = ApiOptions.WindowsServiceName);

// Serilog takes its sinks and levels from configuration and adds properties pushed into
// LogContext. It also always writes to the console and replaces the default logging providers.
builder.Host.UseSerilog((context, loggerConfiguration) =>
{
    loggerConfiguration
        .ReadFrom.Configuration(context.Configuration)
        .Enrich.FromLogContext()
        .WriteTo.Console();
});

// Creates one CompanyScopeResolver per request scope, from the company id in startup configuration
// and the request's SecuritySession. The next two registrations return this same instance, so
// within one request the provider and selector interfaces share its state.
builder.Services.AddScoped(serviceProvider => new CompanyScopeResolver(api.CompanyId, serviceProvider.GetRequiredService<SecuritySession>()));
builder.Services.AddScoped<ICompanyScopeProvider>(serviceProvider => serviceProvider.GetRequiredService<CompanyScopeResolver>());
builder.Services.AddScoped<ICompanyScopeSelector>(serviceProvider => serviceProvider.GetRequiredService<CompanyScopeResolver>());
builder.Services.AddApplicationServices();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddHttpContextAccessor();
// These two contexts are singletons, so one instance serves every request at the same time.
builder.Services.AddSingleton<ISecurityOperationContext, SecurityOperationContext>();
builder.Services.AddSingleton<IAuditLogContext, AuditLogContext>();
builder.Services.AddScoped<IAccountService, AccountService>();
builder.Services.AddScoped<IPasswordHasher, Pbkdf2PasswordService>();
// Bind registers its configuration step first, and AuthenticationOptionsInitializer is registered
// after it. Options run IConfigureOptions in registration order, so the initializer sees the bound
// values and can complete or override them.
builder.Services.AddOptions<AuthenticationOptions>().Bind(builder.Configuration.GetSection(AuthenticationOptions.SectionName));
builder.Services.AddSingleton<IConfigureOptions<AuthenticationOptions>, AuthenticationOptionsInitializer>();
builder.Services.AddSingleton<IAuthenticationOptionsStore, AuthenticationOptionsStore>();
builder.Services.AddSingleton<ISecurityThrottle, DatabaseSecurityThrottle>();
builder.Services.AddOpenApi();
// Les gardes (SystemHostValidator, CompanyScopeGuard, AuthorizationGuard) tiennent lieu d'authentification ASP.NET :
// les marques RequireAuthorization() des groupes disent ce qu'AuthorizationGuard protège, sans middleware à elles.
builder.Services.Configure<RouteOptions>(options => options.SuppressCheckForUnhandledSecurityMetadata = true);
// Sets up a fixed-window limiter for the account endpoints. Each partition key gets its own
// window: the NameIdentifier claim when the principal has one, else the client IP, else the single
// shared key "unknown". With QueueLimit 0, no request waits. Once PermitLimit requests are used up
// in a window, the rest get 429 until the window renews. For example, with a limit of 5, the sixth
// login from one IP in the same window is rejected.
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
// This call is awaited before any middleware is added and before RunAsync. The server therefore
// starts listening only after it finishes, and an exception here stops startup.
await app.Services.InitializeInfrastructureAsync();

// Une seule traduction des erreurs en ProblemDetails, le message dans « detail » (lu par le client).
app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    // This handler is registered first in the pipeline, so it catches exceptions from every later
    // middleware and endpoint. When the feature is absent, exception is null and the switch falls
    // through to 500.
    var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    // The arms are tested top to bottom, so a type matched by an earlier arm never reaches a later
    // one. Client errors keep the exception message, and BadHttpRequestException also keeps its
    // own status code (400 by default). Concurrency conflicts and any unmatched type get fixed
    // French texts, so raw exception text for those cases is not sent to the client.
    var (status, detail) = exception switch
    {
        DomainException => (StatusCodes.Status400BadRequest, exception.Message),
        AuthenticationRequiredException or UnauthorizedAccessException => (StatusCodes.Status401Unauthorized, exception.Message),
        AccessDeniedException => (StatusCodes.Status403Forbidden, exception.Message),
        BadHttpRequestException badRequest => (badRequest.StatusCode, badRequest.Message),
        KeyNotFoundException => (StatusCodes.Status404NotFound, exception.Message),
        Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException => (StatusCodes.Status409Conflict, "Cet élément a été modifié entre-temps par un autre utilisateur : rechargez-le."),
        _ => (StatusCodes.Status500InternalServerError, "Erreur du serveur : consultez son journal.")
    };
    // Results.Problem writes an application/problem+json body holding the status and the chosen
    // text as detail. The request ends here, and no further middleware runs.
    await Results.Problem(detail, statusCode: status).ExecuteAsync(context);
}));

// Endpoint mappings can appear anywhere in this file. WebApplication executes endpoints after all
// Use middlewares, so the OpenAPI document route also passes the rate limiter and guards below.
app.MapOpenApi();
app.UseHttpsRedirection();
// The rate limiter runs before the guards, so a request over the account limit gets 429 before any
// guard runs.
app.UseRateLimiter();
// These three guards run in this order on every request that gets past the rate limiter, including
// the OpenAPI and health routes.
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

// The account endpoints share the AccountPolicy limiter. Login carries no RequireAuthorization
// mark and is left open, while logout, me and password are marked. Anonymous login calls have no
// NameIdentifier claim, so they are partitioned by IP.
var accountsGroup = app.MapGroup("/api/auth");

accountsGroup.MapPost("/login", (LoginRequest request, IAccountService service, CancellationToken ct) => service.LoginAsync(request, ct))
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapPost("/logout", (IAccountService service, CancellationToken ct) => service.LogoutAsync(ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapGet("/me", (IAccountService service, CancellationToken ct) => service.CurrentAsync(ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);
accountsGroup.MapPost("/password", (ChangePasswordRequest request, IAccountService service, CancellationToken ct) => service.ChangePasswordAsync(request, ct))
    .RequireAuthorization()
    .RequireRateLimiting(SecurityRateLimiting.AccountPolicy);

// securityGroup and coreGroup both use the /api prefix with the authorization mark. Their paths
// differ, so routes do not collide. Account management here goes through IAccountService rather
// than an IHandler.
var securityGroup = app.MapGroup("/api").RequireAuthorization();
securityGroup.MapGet("/accounts", (IAccountService service, CancellationToken ct) => service.ListAsync(ct));
securityGroup.MapPost("/accounts", (SaveAccountRequest request, IAccountService service, CancellationToken ct) => service.SaveAsync(request, ct));
securityGroup.MapPost("/accounts/{id:guid}/reset-password", (Guid id, IAccountService service, CancellationToken ct) => service.ResetPasswordAsync(id, ct));

var coreGroup = app.MapGroup("/api").RequireAuthorization();
// Shows the usual core endpoint: the container supplies the matching IHandler, the command or
// query is built or bound from the JSON body, and the result is wrapped in 200 OK. Overloads that
// declare no CancellationToken call HandleAsync without one.
coreGroup.MapGet("/companies", async (IHandler<GetCompaniesQuery, IReadOnlyList<CompanyDto>> handler) => Results.Ok(await handler.HandleAsync(new GetCompaniesQuery())));
coreGroup.MapPost("/companies", async (IHandler<CreateCompanyCommand, CompanyDto> handler, CreateCompanyCommand command) => Results.Ok(await handler.HandleAsync(command)));
// A record with-expression writes the route id into the command, so any Id sent in the body is
// ignored. For example, PUT /api/companies/A with a body Id of B updates A.
coreGroup.MapPut("/companies/{id:guid}", async (Guid id, IHandler<UpdateCompanyCommand, CompanyDto> handler, UpdateCompanyCommand command) => Results.Ok(await handler.HandleAsync(command with { Id = id })));
// The backup result is returned as JSON. Preview and restore both take the archive text from
// CompanyArchiveContentRequest.Content, so the client can send the same body to /restore/preview
// and then to /restore.
coreGroup.MapPost("/companies/backup", async (IHandler<BackupCompanyCommand, CompanyBackupDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new BackupCompanyCommand(), ct);
    return Results.Json(result);
}).RequireAuthorization();
coreGroup.MapPost("/companies/restore/preview", async (CompanyArchiveContentRequest request, IHandler<PreviewCompanyRestoreQuery, CompanyRestorePreviewDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new PreviewCompanyRestoreQuery(request.Content), ct);
    return Results.Json(result);
}).RequireAuthorization();
coreGroup.MapPost("/companies/restore", async (CompanyArchiveContentRequest request, IHandler<RestoreCompanyCommand, CompanyRestoreDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new RestoreCompanyCommand(request.Content), ct);
    return Results.Json(result);
}).RequireAuthorization();
// type is nullable, so leaving it out sends a query holding null. The lookups route below takes a
// non-nullable ThirdType, so a missing or unparsable value there fails binding with 400 before the
// handler runs.
coreGroup.MapGet("/thirds", async (ThirdType? type, IHandler<GetThirdsQuery, IReadOnlyList<ThirdDto>> handler) => Results.Ok(await handler.HandleAsync(new GetThirdsQuery(type))));
coreGroup.MapGet("/thirds/lookups", async (ThirdType type, IHandler<GetThirdCardLookupsQuery, ThirdCardLookupsDto> handler) => Results.Ok(await handler.HandleAsync(new GetThirdCardLookupsQuery(type))));
coreGroup.MapPost("/thirds", async (IHandler<CreateThirdCommand, ThirdDto> handler, CreateThirdCommand command) => Results.Ok(await handler.HandleAsync(command)));
// Imports bind the whole command from the body and pass the request's CancellationToken, so the
// handler can observe a client disconnect.
coreGroup.MapPost("/thirds/import", async Task<Ok<ThirdImportResultDto>> (ImportThirdsCommand command, IHandler<ImportThirdsCommand, ThirdImportResultDto> handler, CancellationToken cancellationToken) =>
{
    var result = await handler.HandleAsync(command, cancellationToken);
    return TypedResults.Ok(result);
});
coreGroup.MapPut("/thirds/{id:guid}", async (Guid id, IHandler<UpdateThirdCommand, ThirdDto> handler, UpdateThirdCommand command) => Results.Ok(await handler.HandleAsync(command with { Id = id })));
coreGroup.MapGet("/exercices", async (IHandler<GetExercicesQuery, IReadOnlyList<ExerciceDto>> handler) => Results.Ok(await handler.HandleAsync(new GetExercicesQuery())));
coreGroup.MapPost("/exercices", async (IHandler<CreateExerciceCommand, ExerciceChangeDto> h, CreateExerciceCommand c) => Results.Ok(await h.HandleAsync(c)));
// Merges the route id with CarryOverPending, NextLabel and NextEndDate from the body into one
// command.
coreGroup.MapPost("/exercices/{id:guid}/close", async (Guid id, IHandler<CloseExerciceCommand, ExerciceChangeDto> h, CloseExerciceRequest b) => Results.Ok(await h.HandleAsync(new CloseExerciceCommand(id, b.CarryOverPending, b.NextLabel, b.NextEndDate))));
// The source exercice comes from the route and the target from the body. The handler's int is
// returned as the 200 body.
coreGroup.MapPost("/exercices/{id:guid}/carry-over", async (Guid id, IHandler<CarryOverPendingDocumentsCommand, int> h, CarryOverRequest b) => Results.Ok(await h.HandleAsync(new CarryOverPendingDocumentsCommand(id, b.TargetId))));
coreGroup.MapGet("/exercices/{id:guid}/pending-count", async (Guid id, IHandler<GetPendingDocumentCountQuery, int> h) => Results.Ok(await h.HandleAsync(new GetPendingDocumentCountQuery(id))));
coreGroup.MapGet("/products", async (IHandler<GetProductsQuery, IReadOnlyList<ProductDto>> handler) => Results.Ok(await handler.HandleAsync(new GetProductsQuery())));
coreGroup.MapGet("/products/lookups", async (IHandler<GetProductCardLookupsQuery, ProductCardLookupsDto> handler) => Results.Ok(await handler.HandleAsync(new GetProductCardLookupsQuery())));
coreGroup.MapPost("/products", async (IHandler<CreateProductCommand, ProductDto> handler, CreateProductCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapPut("/products/{id:guid}", async Task<Ok<ProductDto>> (Guid id, UpdateProductCommand command, IHandler<UpdateProductCommand, ProductDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command with { Id = id }, ct);
    return TypedResults.Ok(result);
});
// Uses the same handler as the next route: here ProductId is left unset, and there it is taken
// from the route.
coreGroup.MapGet("/products/warehouses", async Task<Ok<IReadOnlyList<ProductWarehouseDto>>> (IHandler<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductWarehousesQuery(), ct);
    return TypedResults.Ok(result);
});
coreGroup.MapGet("/products/{id:guid}/warehouses", async Task<Ok<IReadOnlyList<ProductWarehouseDto>>> (Guid id, IHandler<GetProductWarehousesQuery, IReadOnlyList<ProductWarehouseDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductWarehousesQuery(ProductId: id), ct);
    return TypedResults.Ok(result);
});
// The route id overrides ProductId from the body. The handler's bool is returned in a 200 response
// and is not mapped to 404.
coreGroup.MapPut("/products/{id:guid}/warehouses", async Task<Ok<bool>> (Guid id, SaveProductWarehousesCommand command, IHandler<SaveProductWarehousesCommand, bool> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command with { ProductId = id }, ct);
    return TypedResults.Ok(result);
});
coreGroup.MapPost("/products/import", async Task<Ok<ProductImportResultDto>> (ImportProductsCommand command, IHandler<ImportProductsCommand, ProductImportResultDto> handler, CancellationToken cancellationToken) =>
{
    var result = await handler.HandleAsync(command, cancellationToken);
    return TypedResults.Ok(result);
});
// side is required on this route and the next, so a request without a valid ThirdType gets 400.
coreGroup.MapGet("/documents", async (ThirdType side, IHandler<GetCommercialDocumentsQuery, IReadOnlyList<CommercialDocumentSummaryDto>> handler) => Results.Ok(await handler.HandleAsync(new GetCommercialDocumentsQuery(side))));
coreGroup.MapGet("/documents/lookups", async (ThirdType side, IHandler<GetDocumentCardLookupsQuery, DocumentCardLookupsDto> handler) => Results.Ok(await handler.HandleAsync(new GetDocumentCardLookupsQuery(side))));
coreGroup.MapGet("/documents/{id:guid}", async (Guid id, IHandler<GetCommercialDocumentQuery, CommercialDocumentDto> handler) => Results.Ok(await handler.HandleAsync(new GetCommercialDocumentQuery(id))));
coreGroup.MapPost("/documents", async (IHandler<SaveCommercialDocumentCommand, CommercialDocumentDto> handler, SaveCommercialDocumentCommand command) => Results.Ok(await handler.HandleAsync(command)));
// The Action from the body is passed on unchanged together with the route id.
coreGroup.MapPost("/documents/{id:guid}/status", async (Guid id, IHandler<ChangeCommercialDocumentStatusCommand, CommercialDocumentDto> handler, ChangeDocumentStatusRequest body) =>
    Results.Ok(await handler.HandleAsync(new ChangeCommercialDocumentStatusCommand(id, body.Action))));
coreGroup.MapPost("/documents/{id:guid}/transfer", async (Guid id, IHandler<TransferCommercialDocumentCommand, CommercialDocumentDto> handler, TransferDocumentRequest body) =>
    Results.Ok(await handler.HandleAsync(new TransferCommercialDocumentCommand(id, body.Target, body.Date))));
coreGroup.MapPost("/documents/group-invoice", async (IHandler<GroupCommercialDocumentsCommand, CommercialDocumentDto> handler, GroupCommercialDocumentsCommand command) =>
    Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapGet("/documents/{id:guid}/history", async Task<Ok<IReadOnlyList<DocumentHistoryItemDto>>> (Guid id, IHandler<GetDocumentHistoryQuery, IReadOnlyList<DocumentHistoryItemDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetDocumentHistoryQuery(id), ct);
    return TypedResults.Ok(result);
});
coreGroup.MapGet("/documents/{id:guid}/payments", async (Guid id, IHandler<GetDocumentPaymentsQuery, DocumentPaymentsDto> handler) => Results.Ok(await handler.HandleAsync(new GetDocumentPaymentsQuery(id))));
coreGroup.MapGet("/documents/{id:guid}/attachments", async (Guid id, IHandler<GetDocumentAttachmentsQuery, IReadOnlyList<DocumentAttachmentDto>> handler) => Results.Ok(await handler.HandleAsync(new GetDocumentAttachmentsQuery(id))));
// The attachment bytes travel inside the JSON body as AddAttachmentRequest.Content.
// DisableAntiforgery adds metadata saying this endpoint needs no antiforgery token.
coreGroup.MapPost("/documents/{id:guid}/attachments", async (Guid id, IHandler<AddDocumentAttachmentCommand, DocumentAttachmentDto> handler, AddAttachmentRequest attachment) =>
{
    return Results.Ok(await handler.HandleAsync(new AddDocumentAttachmentCommand(id, attachment.FileName, attachment.ContentType, attachment.Content)));
}).DisableAntiforgery();
// A null handler result becomes 404; otherwise the content DTO is returned with 200.
coreGroup.MapGet("/attachments/{id:guid}", async (Guid id, IHandler<GetDocumentAttachmentContentQuery, DocumentAttachmentContentDto?> handler) => await handler.HandleAsync(new GetDocumentAttachmentContentQuery(id)) is { } value ? Results.Ok(value) : Results.NotFound());
// The delete endpoints share this shape: true from the handler gives 204 No Content, and false
// gives 404.
coreGroup.MapDelete("/attachments/{id:guid}", async (Guid id, IHandler<DeleteDocumentAttachmentCommand, bool> handler) => await handler.HandleAsync(new DeleteDocumentAttachmentCommand(id)) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/reference-data", async (string type, IHandler<GetReferenceDataItemsQuery, IReadOnlyList<ReferenceDataItemDto>> handler) =>
{
    // "item-families" is accepted as another name for "product-families". Every other type string,
    // including unknown ones, reaches the handler unchanged. type is required, so a request
    // without it gets 400.
    var result = await handler.HandleAsync(new GetReferenceDataItemsQuery(type == "item-families" ? "product-families" : type));
    return Results.Ok(result);
});
coreGroup.MapPost("/reference-data", async (IHandler<SaveReferenceDataItemCommand, ReferenceDataItemDto> handler, SaveReferenceDataItemCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapDelete("/reference-data/{id:guid}", async (Guid id, IHandler<DeleteReferenceDataItemCommand, bool> handler) => await handler.HandleAsync(new DeleteReferenceDataItemCommand(id)) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/warehouses", async (IHandler<GetWarehousesQuery, IReadOnlyList<WarehouseDto>> handler) => Results.Ok(await handler.HandleAsync(new GetWarehousesQuery())));
coreGroup.MapPost("/warehouses", async (IHandler<SaveWarehouseCommand, WarehouseDto> handler, SaveWarehouseCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapDelete("/warehouses/{id:guid}", async (Guid id, IHandler<DeleteWarehouseCommand, bool> handler) => await handler.HandleAsync(new DeleteWarehouseCommand(id)) ? Results.NoContent() : Results.NotFound());
coreGroup.MapDelete("/documents/{id:guid}", async (Guid id, IHandler<DeleteCommercialDocumentCommand, bool> handler, CancellationToken ct) => await handler.HandleAsync(new DeleteCommercialDocumentCommand(id), ct) ? Results.NoContent() : Results.NotFound());
coreGroup.MapDelete("/products/{id:guid}", async (Guid id, IHandler<DeleteProductCommand, bool> handler, CancellationToken ct) => await handler.HandleAsync(new DeleteProductCommand(id), ct) ? Results.NoContent() : Results.NotFound());
coreGroup.MapDelete("/thirds/{id:guid}", async (Guid id, IHandler<DeleteThirdCommand, bool> handler, CancellationToken ct) => await handler.HandleAsync(new DeleteThirdCommand(id), ct) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/payment-terms", async (IHandler<GetPaymentTermsQuery, IReadOnlyList<PaymentTermDto>> handler) => Results.Ok(await handler.HandleAsync(new GetPaymentTermsQuery())));
coreGroup.MapPost("/payment-terms", async (IHandler<SavePaymentTermCommand, PaymentTermDto> handler, SavePaymentTermCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapDelete("/payment-terms/{id:guid}", async (Guid id, IHandler<DeletePaymentTermCommand, bool> handler) => await handler.HandleAsync(new DeletePaymentTermCommand(id)) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/payment-methods", async (IHandler<GetPaymentMethodsQuery, IReadOnlyList<PaymentMethodDto>> handler) => Results.Ok(await handler.HandleAsync(new GetPaymentMethodsQuery())));
coreGroup.MapPost("/payment-methods", async (IHandler<SavePaymentMethodCommand, PaymentMethodDto> handler, SavePaymentMethodCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapDelete("/payment-methods/{id:guid}", async (Guid id, IHandler<DeletePaymentMethodCommand, bool> handler) => await handler.HandleAsync(new DeletePaymentMethodCommand(id)) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/numbering-policies", async (IHandler<GetNumberingPoliciesQuery, IReadOnlyList<NumberingPolicyDto>> handler) => Results.Ok(await handler.HandleAsync(new GetNumberingPoliciesQuery())));
coreGroup.MapGet("/numbering-settings", async (IHandler<GetNumberingSettingsQuery, IReadOnlyList<NumberingSettingDto>> handler) => Results.Ok(await handler.HandleAsync(new GetNumberingSettingsQuery())));
coreGroup.MapPost("/numbering-settings", async (IHandler<SaveNumberingPrefixCommand, NumberingSettingDto> handler, SaveNumberingPrefixCommand command) => Results.Ok(await handler.HandleAsync(command)));
// The request's DocumentType, Prefix and InitialSequence are copied in order into the command.
coreGroup.MapPost("/numbering-policies", async (IHandler<CreateNumberingPolicyCommand, NumberingPolicyDto> handler, CreateNumberingPolicyRequest request) => Results.Ok(await handler.HandleAsync(new CreateNumberingPolicyCommand(request.DocumentType, request.Prefix, request.InitialSequence))));
coreGroup.MapGet("/security/roles", async (IHandler<GetRolesQuery, IReadOnlyList<RoleDto>> handler) => Results.Ok(await handler.HandleAsync(new GetRolesQuery())));
// A missing permissions list becomes an empty array, so CreateRoleCommand never receives null
// permissions.
coreGroup.MapPost("/security/roles", async (IHandler<CreateRoleCommand, RoleDto> handler, CreateRoleRequest command) =>
    Results.Ok(await handler.HandleAsync(new CreateRoleCommand(command.Name, command.Permissions ?? []))));
coreGroup.MapGet("/security/users", async (IHandler<GetUsersQuery, IReadOnlyList<UserDto>> handler) => Results.Ok(await handler.HandleAsync(new GetUsersQuery())));
coreGroup.MapPost("/security/users", async (IHandler<CreateUserCommand, UserDto> handler, CreateUserRequest command) => Results.Ok(await handler.HandleAsync(new CreateUserCommand(command.UserName, command.Password, command.RoleId))));
var inventoryGroup = app.MapGroup("/api").RequireAuthorization();
inventoryGroup.MapGet("/products/{productId:guid}/inventory-balances", async (Guid productId, IHandler<GetInventoryBalancesQuery, IReadOnlyList<InventoryBalanceDto>> handler) => Results.Ok(await handler.HandleAsync(new GetInventoryBalancesQuery(productId))));
// The request fields are passed to the command's constructor by position, so this order must match
// the parameter order. Swapping two values of the same type, such as WarehouseId and
// CounterpartyWarehouseId, would still compile.
inventoryGroup.MapPost("/stock-movements", async (IHandler<CreateStockMovementCommand, StockMovementDto> handler, CreateStockMovementRequest request) => Results.Ok(await handler.HandleAsync(new CreateStockMovementCommand(request.Date, request.Type, request.ProductId, request.WarehouseId, request.Quantity, request.UnitCost, request.SourceDocumentId, request.Reason, request.CounterpartyWarehouseId, request.Reference))));
// from, to and type are optional filters, and absent values are passed as null.
inventoryGroup.MapGet("/stock-movements", async Task<Ok<IReadOnlyList<StockMovementListItemDto>>> (DateTime? from, DateTime? to, StockMovementType? type, IHandler<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetStockMovementsQuery(from, to, type), ct);
    return TypedResults.Ok(result);
});
inventoryGroup.MapGet("/stock-inventory/{warehouseId:guid}", async Task<Ok<InventorySheetDto>> (Guid warehouseId, IHandler<GetInventorySheetQuery, InventorySheetDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetInventorySheetQuery(warehouseId), ct);
    return TypedResults.Ok(result);
});
inventoryGroup.MapPost("/stock-inventory/regularizations", async Task<Ok<StockRegularizationDto>> (RegularizeStockCommand command, IHandler<RegularizeStockCommand, StockRegularizationDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command, ct);
    return TypedResults.Ok(result);
});
inventoryGroup.MapGet("/stock-replenishment", async Task<Ok<ReplenishmentDto>> (IHandler<GetReplenishmentQuery, ReplenishmentDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetReplenishmentQuery(), ct);
    return TypedResults.Ok(result);
});
// This group is nested under coreGroup, so its routes become /api/counter/... and inherit
// coreGroup's authorization mark.
var counterGroup = coreGroup.MapGroup("/counter");
counterGroup.MapPost("/sales", async Task<Ok<CounterSaleDto>> (RecordCounterSaleCommand command, IHandler<RecordCounterSaleCommand, CounterSaleDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(command, ct);
    return TypedResults.Ok(result);
}
);

counterGroup.MapGet("/lookups", async Task<Ok<CounterLookupsDto>> (IHandler<GetCounterLookupsQuery, CounterLookupsDto> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetCounterLookupsQuery(), ct);
    return TypedResults.Ok(result);
});
coreGroup.MapGet("/search", async Task<Ok<IReadOnlyList<GlobalSearchResultDto>>> (string? text, int? take, IHandler<GlobalSearchQuery, IReadOnlyList<GlobalSearchResultDto>> handler, CancellationToken ct) =>
{
    // take defaults to 6 when absent. text may be null and is passed on as is.
    var result = await handler.HandleAsync(new GlobalSearchQuery(text, take ?? 6), ct);
    return TypedResults.Ok(result);
});
// The guid constraint stops literal segments such as page, search, lookups and warehouses from
// matching as an id, so those routes do not conflict with this one. A null result gives 404.
coreGroup.MapGet("/products/{id:guid}", async (Guid id, IHandler<GetProductByIdQuery, ProductDto?> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetProductByIdQuery(id), ct);
    return result is null ? Results.NotFound() : Results.Ok(result);
});
// from and to are required DateOnly values, so leaving either out gives 400. text is an optional
// filter.
coreGroup.MapGet("/audit", async Task<Ok<IReadOnlyList<AuditEntryDto>>> (DateOnly from, DateOnly to, string? text, IHandler<GetAuditLogQuery, IReadOnlyList<AuditEntryDto>> handler, CancellationToken ct) =>
{
    var result = await handler.HandleAsync(new GetAuditLogQuery(from, to, text), ct);
    return TypedResults.Ok(result);
});
coreGroup.MapGet("/payments", async (Guid? thirdId, IHandler<GetPaymentsQuery, IReadOnlyList<PaymentDto>> handler) => Results.Ok(await handler.HandleAsync(new GetPaymentsQuery(thirdId))));
coreGroup.MapGet("/payments/{id:guid}", async (Guid id, IHandler<GetPaymentByIdQuery, PaymentDto?> handler) => await handler.HandleAsync(new GetPaymentByIdQuery(id)) is { } value ? Results.Ok(value) : Results.NotFound());
coreGroup.MapPost("/payments", async (IHandler<RegisterPaymentCommand, PaymentDto> handler, RegisterPaymentCommand command) => Results.Ok(await handler.HandleAsync(command)));
coreGroup.MapPost("/payments/settle", async (SettleInvoicesCommand command, IHandler<SettleInvoicesCommand, PaymentDto> handler, CancellationToken ct) => Results.Ok(await handler.HandleAsync(command, ct)));
coreGroup.MapPost("/payments/{id:guid}/validate", async (Guid id, IHandler<ValidatePaymentCommand, PaymentDto> handler) => Results.Ok(await handler.HandleAsync(new ValidatePaymentCommand(id))));
coreGroup.MapPost("/payments/{id:guid}/cancel", async (Guid id, IHandler<CancelPaymentCommand, PaymentDto> handler) => Results.Ok(await handler.HandleAsync(new CancelPaymentCommand(id))));
// Builds the command from the route payment id plus DocumentId and Amount from the body.
coreGroup.MapPost("/payments/{id:guid}/allocations", async (Guid id, IHandler<AllocatePaymentCommand, PaymentDto> handler, AllocatePaymentRequest request) => Results.Ok(await handler.HandleAsync(new AllocatePaymentCommand(id, request.DocumentId, request.Amount))));
// Cancelling an allocation returns the updated payment with 200, not 204.
coreGroup.MapDelete("/payments/{id:guid}/allocations/{allocationId:guid}", async (Guid id, Guid allocationId, IHandler<CancelPaymentAllocationCommand, PaymentDto> handler) => Results.Ok(await handler.HandleAsync(new CancelPaymentAllocationCommand(id, allocationId))));
coreGroup.MapGet("/open-items/{id:guid}", async (Guid id, IHandler<GetOpenItemsQuery, IReadOnlyList<OpenItemDto>> handler) => Results.Ok(await handler.HandleAsync(new GetOpenItemsQuery(id))));
// The health route is mapped on app directly, outside any group, so it carries no
// RequireAuthorization mark. It still passes through the whole middleware pipeline.
app.MapGet("/api/health", () => Results.Ok(new { status = "ok", service = "SmartManagement.Api" }));
// Paging defaults to page 1, 50 items and ascending order. status goes through OptionalEnum, so
// "status=" or an unknown name gives null instead of 400. The target-typed new builds
// BrowseProductsQuery from the PageRequest and that status.
coreGroup.MapGet("/products/page", async Task<Ok<PagedResult<ProductDto>>> (int? pageNumber, int? pageSize, string? search, string? sortBy, bool? descending, string? status, IHandler<BrowseProductsQuery, PagedResult<ProductDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false), OptionalEnum<ProductStatus>(status)), ct)));
coreGroup.MapGet("/thirds/page", async Task<Ok<PagedResult<ThirdDto>>> (int? pageNumber, int? pageSize, string? search, string? sortBy, bool? descending, ThirdType type, IHandler<BrowseThirdsQuery, PagedResult<ThirdDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false), type), ct)));
// type, status and exerciceId are read as strings and parsed leniently into null when invalid.
// side stays a required ThirdType.
coreGroup.MapGet("/documents/page", async Task<Ok<PagedResult<CommercialDocumentSummaryDto>>> (int? pageNumber, int? pageSize, string? search, string? sortBy, bool? descending, ThirdType side, string? type, string? status, string? exerciceId, IHandler<BrowseDocumentsQuery, PagedResult<CommercialDocumentSummaryDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false), side, OptionalEnum<DocumentType>(type), OptionalEnum<DocumentStatus>(status), OptionalId(exerciceId)), ct)));
// An absent or empty ids array is passed as null, so the handler gets one form for "no ids".
// exactBarcode and stockOnly default to false.
coreGroup.MapGet("/products/search", async Task<Ok<IReadOnlyList<DocumentProductDto>>> (string? search, string? id, bool? exactBarcode, Guid[]? ids, bool? stockOnly, IHandler<SearchProductsQuery, IReadOnlyList<DocumentProductDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(search, OptionalId(id), exactBarcode ?? false, ids is { Length: > 0 } ? ids : null, stockOnly ?? false), ct)));
coreGroup.MapGet("/thirds/search", async Task<Ok<IReadOnlyList<DocumentThirdDto>>> (ThirdType type, string? search, string? id, bool? rootOnly, string? excludeId, IHandler<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(type, search, OptionalId(id), rootOnly ?? false, OptionalId(excludeId)), ct)));
coreGroup.MapGet("/thirds/{id:guid}", async (Guid id, IHandler<GetThirdByIdQuery, ThirdDto?> handler, CancellationToken ct) => await handler.HandleAsync(new(id), ct) is { } third ? Results.Ok(third) : Results.NotFound());
// reportGroup nests under coreGroup at /api/reports. The reports use POST, so their filters arrive
// as a JSON body bound to the query record.
var reportGroup = coreGroup.MapGroup("/reports");
reportGroup.MapPost("/lines", async Task<Ok<IReadOnlyList<DocumentLineReportRowDto>>> (GetDocumentLinesReportQuery query, IHandler<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
reportGroup.MapPost("/invoices", async Task<Ok<IReadOnlyList<InvoiceReportRowDto>>> (GetInvoicesReportQuery query, IHandler<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
reportGroup.MapPost("/payments", async Task<Ok<IReadOnlyList<PaymentReportRowDto>>> (GetPaymentsReportQuery query, IHandler<GetPaymentsReportQuery, IReadOnlyList<PaymentReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
reportGroup.MapGet("/lookups", async Task<Ok<ReportLookupsDto>> (IHandler<GetReportLookupsQuery, ReportLookupsDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(), ct)));
coreGroup.MapGet("/dashboard", async Task<Ok<DashboardDto>> (IHandler<GetDashboardQuery, DashboardDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(), ct)));
var accountingGroup = coreGroup.MapGroup("/accounting");
accountingGroup.MapPost("/export", async Task<Ok<AccountingExportDto>> (GetAccountingExportQuery query, IHandler<GetAccountingExportQuery, AccountingExportDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
coreGroup.MapGet("/commission-rates", async Task<Ok<CommissionRatesDto>> (IHandler<GetCommissionRatesQuery, CommissionRatesDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(), ct)));
coreGroup.MapPost("/commission-rates", async Task<Ok<CommissionRateDto>> (SaveCommissionRateCommand command, IHandler<SaveCommissionRateCommand, CommissionRateDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(command, ct)));
coreGroup.MapDelete("/commission-rates/{id:guid}", async (Guid id, IHandler<DeleteCommissionRateCommand, bool> handler, CancellationToken ct) => await handler.HandleAsync(new(id), ct) ? Results.NoContent() : Results.NotFound());
coreGroup.MapGet("/promotions", async Task<Ok<PromotionsDto>> (IHandler<GetPromotionsQuery, PromotionsDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(), ct)));
coreGroup.MapPost("/promotions", async Task<Ok<PromotionDto>> (SavePromotionCommand command, IHandler<SavePromotionCommand, PromotionDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(command, ct)));
coreGroup.MapDelete("/promotions/{id:guid}", async (Guid id, IHandler<DeletePromotionCommand, bool> handler, CancellationToken ct) => await handler.HandleAsync(new(id), ct) ? Results.NoContent() : Results.NotFound());
// This route is mapped directly on coreGroup but shares reportGroup's /api/reports prefix, so its
// URL shape and authorization mark match the other reports.
coreGroup.MapPost("/reports/commissions", async Task<Ok<IReadOnlyList<CommissionReportRowDto>>> (GetCommissionsReportQuery query, IHandler<GetCommissionsReportQuery, IReadOnlyList<CommissionReportRowDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
coreGroup.MapPost("/reports/order-backlog", async Task<Ok<IReadOnlyList<OrderBacklogRowDto>>> (GetOrderBacklogQuery query, IHandler<GetOrderBacklogQuery, IReadOnlyList<OrderBacklogRowDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
// year, period and regime are required integers. prorata defaults to 100 when omitted.
coreGroup.MapGet("/accounting/vat-deductions", async Task<Ok<VatDeductionStatementDto>> (int year, int period, int regime, decimal? prorata, IHandler<GetVatDeductionsQuery, VatDeductionStatementDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(year, period, regime, prorata ?? 100m), ct)));
// asOf is optional and is passed as null when absent.
coreGroup.MapGet("/reminders", async Task<Ok<IReadOnlyList<ReminderCandidateDto>>> (DateOnly? asOf, IHandler<GetReminderCandidatesQuery, IReadOnlyList<ReminderCandidateDto>> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(new(asOf), ct)));
coreGroup.MapPost("/reminders", async Task<Ok<bool>> (RecordPaymentReminderCommand command, IHandler<RecordPaymentReminderCommand, bool> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(command, ct)));
coreGroup.MapPost("/dashboard/charts", async Task<Ok<DashboardChartsDto>> (GetDashboardChartsQuery query, IHandler<GetDashboardChartsQuery, DashboardChartsDto> handler, CancellationToken ct) => TypedResults.Ok(await handler.HandleAsync(query, ct)));
// RunAsync starts the server and completes when the host shuts down. The local functions below are
// declared after it but are still in scope for the lambdas above.
await app.RunAsync();

// Le client envoie « id= », « status= » pour une valeur absente : lue comme telle, non comme une erreur.
static Guid? OptionalId(string? value) => Guid.TryParse(value, out var id) ? id : null;
// A member name matches in any letter case. Enum.TryParse also accepts numeric text, so "2" yields
// the value 2 even if no member has that value. Null, empty or unknown text gives null.
static TEnum? OptionalEnum<TEnum>(string? value) where TEnum : struct, Enum => Enum.TryParse<TEnum>(value, true, out var member) ? member : null;
public partial class Program;
