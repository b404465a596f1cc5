/*
 * Starts the web API host. It strips a custom port option from the command line and builds the
 * ASP.NET Core host, running as a Windows service when launched as one. It then configures Serilog
 * sinks, registers services, installs middleware, maps the HTTP endpoints and runs. Main hands the
 * raw arguments to ParsePort, which checks each port value with ValidatePort and returns the
 * leftover arguments for the builder. Every endpoint is a thin adapter: it binds route, query or
 * body values, wraps them in a query or command, passes that to an injected IHandler and turns the
 * result into a status code.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using SmartManagement.Api;
using SmartManagement.Api.Middleware;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure;

[ExcludeFromCodeCoverage]
public partial class Program
{
    /// <summary>
    /// Step order is fixed: logging and services go on the builder before Build, because a built
    /// app's service collection can no longer change, while middleware and endpoints need the built
    /// WebApplication and must be added before Run.
    /// </summary>
    [SuppressMessage(
        "Style",
        "IDE0058:Expression value is never used",
        Justification = "ASP.NET Core registration methods use the builder fluent pattern.")]
    public static void Main(string[] args)
    {
        // Example: args ["--port", "5050", "--environment", "Windows"] give port 5050 and
        // aspNetArgs ["--environment", "Windows"], so the builder's command-line configuration
        // never sees the port option.
        int? port = ParsePort(args, out string[] aspNetArgs);
        // As a service the content root is the executable's directory rather than the launch
        // directory, so configuration files and the Logs folder built below resolve next to the
        // binaries.
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = aspNetArgs,
            ContentRootPath = WindowsServiceHelpers.IsWindowsService()
                ? AppContext.BaseDirectory
                : Directory.GetCurrentDirectory()
        });
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Ties host start and stop to the Windows service lifetime; outside a service the host
            // runs as a normal console process.
            builder.Host.UseWindowsService();
        }

        // With no port option, listening addresses come from configuration or the defaults
        // instead.
        if (port is not null)
        {
            // ListenLocalhost binds only the loopback interfaces, so a port given on the command
            // line is not reachable from other machines.
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port.Value));
        }

        // One text formatter instance serves both the console and the daily information file:
        // time, three-letter upper-case level, the message with literal string values, a newline
        // and any exception.
        Serilog.Formatting.Display.MessageTemplateTextFormatter? templateFormatter =
            new(
                "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
        // JSON formatting is used only for the error file, so error entries keep their properties
        // as structured fields.
        Serilog.Formatting.Json.JsonFormatter? jsonFormatter = new();
        // Settings read from configuration are applied first and the code-defined sinks are added
        // after them. Both files roll daily under ContentRootPath/Logs: log-.txt takes Information
        // and above, error-.txt takes Error and above in JSON. An error entry therefore lands in
        // both files.
        _ = builder.Services.AddSerilog((_, loggerConfiguration) =>
            _ = loggerConfiguration.ReadFrom.Configuration(builder.Configuration)
                .Enrich.FromLogContext()
                .WriteTo.Console(templateFormatter)
                .WriteTo.File(
                    templateFormatter,
                    Path.Combine(builder.Environment.ContentRootPath, "Logs", "log-.txt"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information)
                .WriteTo.File(
                    jsonFormatter,
                    Path.Combine(builder.Environment.ContentRootPath, "Logs", "error-.txt"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Error));

        // Runs against the builder's service collection while it is still writable.
        ConfigureServices(builder.Services);
        WebApplication? app = builder.Build();
        ConfigureMiddleware(app);
        ConfigureEndpoints(app);

        // Blocks until the host shuts down.
        app.Run();
    }

    [SuppressMessage(
        "Major Code Smell",
        "S3775:Cognitive Complexity should not be too high",
        Justification = "Command-line parsing remains explicit and centralized.")]
    private static int? ParsePort(string[] args, out string[] aspNetArgs)
    {
        const string inlinePrefix = "--port=";
        // Collects every argument that is not a port option, in its original order.
        List<string>? remainingArgs = [];
        // Stays null when no port option is present. If the option appears more than once, each
        // match overwrites it, so the last one wins.
        int? port = null;

        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index];
            // The separate form matches the whole argument case-insensitively, so "--PORT 6000"
            // also works; its value is the following argument.
            if (arg.Equals("--port", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing "--port" with nothing after it throws, and since Main does not catch
                // it, startup stops.
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException("--port requiert une valeur.");
                }

                // The pre-increment consumes the value argument, so "--port 8080" leaves neither
                // token in aspNetArgs and the loop does not examine "8080" again.
                port = ValidatePort(args[++index]);
                continue;
            }

            // Inline form: "--port=8080" slices off the 7-character prefix to get "8080".
            // "--port=" alone yields an empty string, which fails parsing and throws.
            if (arg.StartsWith(inlinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                port = ValidatePort(arg[inlinePrefix.Length..]);
                continue;
            }

            remainingArgs.Add(arg);
        }

        aspNetArgs = remainingArgs.ToArray();
        return port;
    }

    /// <summary>
    /// Accepts 1024 to 65535 inclusive. "8080" returns 8080; "80" parses but falls below the range,
    /// and "70000" or "abc" also throw ArgumentOutOfRangeException.
    /// </summary>
    private static int ValidatePort(string value) =>
        int.TryParse(value, out int port) && port is >= 1024 and <= 65535
            ? port
            : throw new ArgumentOutOfRangeException(nameof(value), "Le port doit être entre 1024 et 65535.");

    private static void ConfigureMiddleware(WebApplication app)
    {
        // The OpenAPI document endpoint is exposed only in Development or in an environment
        // literally named "Windows".
        if (app.Environment.IsDevelopment() || app.Environment.IsEnvironment("Windows"))
        {
            _ = app.MapOpenApi();
        }

        // Middleware runs in registration order, so the exception handler comes first and sees
        // exceptions thrown by everything registered after it, including the endpoints.
        _ = app.UseExceptionHandler();
        _ = app.UseRequestLogging();
        // Forwarded headers are applied before the custom middleware, CORS and rate limiting, so
        // those stages see the connection values it rewrites.
        _ = app.UseForwardedHeaders();
        _ = app.UseMiddleware<LanAccessMiddleware>();
        // Uses the CORS policy registered under the name "Frontend"; the string here has to match
        // that registration.
        _ = app.UseCors("Frontend");
        _ = app.UseRateLimiter();
        _ = app.UseHttpsRedirection();
        // Static files come last, so file requests still pass through the earlier stages,
        // redirection and rate limiting included.
        _ = app.UseStaticFiles();
    }

    /// <summary>
    /// Shared conventions: the handlers are resolved from dependency injection for each request.
    /// Deletes map a false result to 404 and true to 204, and lookups by id map null to 404. Saves
    /// with a null Id return 201 with a Location header, otherwise 200. Except on the settle route,
    /// handler exceptions propagate to the exception handler. Only routes that declare a
    /// CancellationToken forward the request-abort token.
    /// </summary>
    private static void ConfigureEndpoints(WebApplication app)
    {
        // Security boundary: the API deliberately allows anonymous calls and every caller still inherits
        // the standard Author role on the intranet. Keep this coarse policy until API authentication/RBAC exists.
        RouteGroupBuilder? auth = app.MapGroup("/api/auth").AllowAnonymous();
        // LoginAsync, LogoutAsync and MeAsync are methods of this partial class, and all three
        // take the AllowAnonymous setting from the group.
        _ = auth.MapPost("/login", LoginAsync);
        _ = auth.MapPost("/logout", LogoutAsync);
        _ = auth.MapGet("/me", MeAsync);
        // Reads DisableLanRestriction through IOptions on each request and returns it as
        // accessAnywhere.
        _ = app.MapGet("/api/security/access", (IOptions<ApiSecurityOptions> options) =>
            Results.Ok(new { accessAnywhere = options.Value.DisableLanRestriction }));

        // The guid route constraint means a non-guid id matches no route and gets a 404 before any
        // handler runs.
        _ = app.MapGet("/api/documents/{id:guid}/items", async (Guid id, IHandler<GetDocumentItemsQuery, DocumentItemsDto> handler) =>
            Results.Ok(await handler.HandleAsync(new GetDocumentItemsQuery(id))));

        _ = app.MapGet("/api/documents/{id:guid}/payments", async (Guid id, IHandler<GetDocumentPaymentsQuery, DocumentPaymentsDto> handler) =>
            Results.Ok(await handler.HandleAsync(new GetDocumentPaymentsQuery(id))));

        _ = app.MapGet("/api/documents/{id:guid}/attachments", async (Guid id, IHandler<GetDocumentAttachmentsQuery, IReadOnlyList<DocumentAttachmentDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetDocumentAttachmentsQuery(id))));

        // The body is bound to AddAttachmentRequest. The Location header points to the
        // single-attachment GET route below, not to this document-scoped route.
        _ = app.MapPost("/api/documents/{id:guid}/attachments", async (Guid id, IHandler<AddDocumentAttachmentCommand, DocumentAttachmentDto> handler, AddAttachmentRequest request) =>
        {
            DocumentAttachmentDto? attachment = await handler.HandleAsync(new AddDocumentAttachmentCommand(id, request.FileName, request.ContentType, request.Content));
            return Results.Created($"/api/attachments/{attachment.Id}", attachment);
        });

        _ = app.MapGet("/api/attachments/{id:guid}", async (Guid id, IHandler<GetDocumentAttachmentContentQuery, DocumentAttachmentContentDto?> handler) =>
        {
            DocumentAttachmentContentDto? attachment = await handler.HandleAsync(new GetDocumentAttachmentContentQuery(id));
            return attachment is null ? Results.NotFound() : Results.Ok(attachment);
        });

        _ = app.MapDelete("/api/attachments/{id:guid}", async (Guid id, IHandler<DeleteDocumentAttachmentCommand, bool> handler) =>
            await handler.HandleAsync(new DeleteDocumentAttachmentCommand(id)) ? Results.NoContent() : Results.NotFound());

        // The type segment is an unconstrained string and is passed to the query unchanged.
        _ = app.MapGet("/api/reference-data/{type}", async (string type, IHandler<GetReferenceDataItemsQuery, IReadOnlyList<ReferenceDataItemDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetReferenceDataItemsQuery(type))));

        // Unlike warehouses or payment terms, this save always answers 200, whether or not the
        // command creates a new item.
        _ = app.MapPost("/api/reference-data", async (IHandler<SaveReferenceDataItemCommand, ReferenceDataItemDto> handler, SaveReferenceDataItemCommand command) =>
            Results.Ok(await handler.HandleAsync(command)));

        _ = app.MapDelete("/api/reference-data/{id:guid}", async (Guid id, IHandler<DeleteReferenceDataItemCommand, bool> handler) =>
            await handler.HandleAsync(new DeleteReferenceDataItemCommand(id)) ? Results.NoContent() : Results.NotFound());

        _ = app.MapGet("/api/warehouses", async (IHandler<GetWarehousesQuery, IReadOnlyList<WarehouseDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetWarehousesQuery())));

        // Example: a body with no Id creates a warehouse and returns 201 at /api/warehouses/{new
        // id}; a body with an existing Id updates it and returns 200.
        _ = app.MapPost("/api/warehouses", async (IHandler<SaveWarehouseCommand, WarehouseDto> handler, SaveWarehouseCommand command) =>
        {
            WarehouseDto result = await handler.HandleAsync(command);
            return command.Id is null
                ? Results.Created($"/api/warehouses/{result.Id}", result)
                : Results.Ok(result);
        });

        _ = app.MapDelete("/api/warehouses/{id:guid}", async (Guid id, IHandler<DeleteWarehouseCommand, bool> handler) =>
            await handler.HandleAsync(new DeleteWarehouseCommand(id)) ? Results.NoContent() : Results.NotFound());

        // These three deletes forward the request-abort token, so a client disconnect can cancel
        // the handler.
        _ = app.MapDelete("/api/commercial-documents/{id:guid}", async (Guid id, IHandler<DeleteCommercialDocumentCommand, bool> handler, CancellationToken cancellationToken) =>
            await handler.HandleAsync(new DeleteCommercialDocumentCommand(id), cancellationToken) ? Results.NoContent() : Results.NotFound());

        _ = app.MapDelete("/api/products/{id:guid}", async (Guid id, IHandler<DeleteProductCommand, bool> handler, CancellationToken cancellationToken) =>
            await handler.HandleAsync(new DeleteProductCommand(id), cancellationToken) ? Results.NoContent() : Results.NotFound());

        _ = app.MapDelete("/api/thirds/{id:guid}", async (Guid id, IHandler<DeleteThirdCommand, bool> handler, CancellationToken cancellationToken) =>
            await handler.HandleAsync(new DeleteThirdCommand(id), cancellationToken) ? Results.NoContent() : Results.NotFound());

        _ = app.MapGet("/api/payment-terms", async (IHandler<GetPaymentTermsQuery, IReadOnlyList<PaymentTermDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetPaymentTermsQuery())));

        _ = app.MapPost("/api/payment-terms", async (IHandler<SavePaymentTermCommand, PaymentTermDto> handler, SavePaymentTermCommand command) =>
        {
            PaymentTermDto result = await handler.HandleAsync(command);
            return command.Id is null
                ? Results.Created($"/api/payment-terms/{result.Id}", result)
                : Results.Ok(result);
        });

        _ = app.MapDelete("/api/payment-terms/{id:guid}", async (Guid id, IHandler<DeletePaymentTermCommand, bool> handler) =>
            await handler.HandleAsync(new DeletePaymentTermCommand(id)) ? Results.NoContent() : Results.NotFound());

        _ = app.MapGet("/api/payment-methods", async (IHandler<GetPaymentMethodsQuery, IReadOnlyList<PaymentMethodDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetPaymentMethodsQuery())));

        _ = app.MapPost("/api/payment-methods", async (IHandler<SavePaymentMethodCommand, PaymentMethodDto> handler, SavePaymentMethodCommand command) =>
        {
            PaymentMethodDto result = await handler.HandleAsync(command);
            return command.Id is null
                ? Results.Created($"/api/payment-methods/{result.Id}", result)
                : Results.Ok(result);
        });

        _ = app.MapDelete("/api/payment-methods/{id:guid}", async (Guid id, IHandler<DeletePaymentMethodCommand, bool> handler) =>
            await handler.HandleAsync(new DeletePaymentMethodCommand(id)) ? Results.NoContent() : Results.NotFound());

        _ = app.MapGet("/api/numbering-policies", async (IHandler<GetNumberingPoliciesQuery, IReadOnlyList<NumberingPolicyDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetNumberingPoliciesQuery())));

        _ = app.MapGet("/api/numbering-settings", async (IHandler<GetNumberingSettingsQuery, IReadOnlyList<NumberingSettingDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetNumberingSettingsQuery())));

        _ = app.MapPost("/api/numbering-settings/prefix", async (IHandler<SaveNumberingPrefixCommand, NumberingSettingDto> handler, SaveNumberingPrefixCommand command) =>
            Results.Ok(await handler.HandleAsync(command)));

        // The request DTO is copied field by field into the command, and the response Location
        // uses the id returned by the handler.
        _ = app.MapPost("/api/numbering-policies", async (IHandler<CreateNumberingPolicyCommand, NumberingPolicyDto> handler, CreateNumberingPolicyRequest request) =>
        {
            NumberingPolicyDto? policy = await handler.HandleAsync(new CreateNumberingPolicyCommand(request.DocumentType, request.Prefix, request.InitialSequence));
            return Results.Created($"/api/numbering-policies/{policy.Id}", policy);
        });

        _ = app.MapGet("/api/roles", async (IHandler<GetRolesQuery, IReadOnlyList<RoleDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetRolesQuery())));

        _ = app.MapPost("/api/roles", async (IHandler<CreateRoleCommand, RoleDto> handler, CreateRoleRequest request) =>
        {
            RoleDto? role = await handler.HandleAsync(new CreateRoleCommand(request.Name, request.Permissions));
            return Results.Created($"/api/roles/{role.Id}", role);
        });

        _ = app.MapGet("/api/users", async (IHandler<GetUsersQuery, IReadOnlyList<UserDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetUsersQuery())));

        _ = app.MapPost("/api/users", async (IHandler<CreateUserCommand, UserDto> handler, CreateUserRequest request) =>
        {
            // The password goes into the command exactly as received; how it is stored is up to
            // the handler.
            UserDto? user = await handler.HandleAsync(new CreateUserCommand(request.UserName, request.Password, request.RoleId));
            return Results.Created($"/api/users/{user.Id}", user);
        });

        _ = app.MapGet("/api/products/{productId:guid}/inventory-balances", async (Guid productId, IHandler<GetInventoryBalancesQuery, IReadOnlyList<InventoryBalanceDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetInventoryBalancesQuery(productId))));

        _ = app.MapPost("/api/stock-movements", async (IHandler<CreateStockMovementCommand, StockMovementDto> handler, CreateStockMovementRequest request) =>
        {
            // Ten request fields are passed positionally, so their order must match the
            // CreateStockMovementCommand constructor.
            StockMovementDto? movement = await handler.HandleAsync(new CreateStockMovementCommand(request.Date, request.Type, request.ProductId, request.WarehouseId, request.Quantity, request.UnitCost, request.SourceDocumentId, request.Reason, request.CounterpartyWarehouseId, request.Reference));
            return Results.Created($"/api/stock-movements/{movement.Id}", movement);
        });

        // from, to and type are optional query values and become null when absent. A type value
        // that does not bind to StockMovementType is rejected by parameter binding with 400 before
        // the handler runs.
        _ = app.MapGet("/api/stock-movements", async (DateTime? from, DateTime? to, StockMovementType? type, IHandler<GetStockMovementsQuery, IReadOnlyList<StockMovementListItemDto>> handler, CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GetStockMovementsQuery(from, to, type), cancellationToken)));

        _ = app.MapGet("/api/inventory/worksheet/{warehouseId:guid}", async (
            Guid warehouseId,
            IHandler<GetInventorySheetQuery, InventorySheetDto> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GetInventorySheetQuery(warehouseId), cancellationToken)));

        // The command is bound straight from the JSON body with no request DTO in between.
        _ = app.MapPost("/api/inventory/regularizations", async (
            RegularizeStockCommand command,
            IHandler<RegularizeStockCommand, StockRegularizationDto> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(command, cancellationToken)));

        _ = app.MapGet("/api/replenishment", async (
            IHandler<GetReplenishmentQuery, ReplenishmentDto> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GetReplenishmentQuery(), cancellationToken)));

        _ = app.MapGet("/api/counter-sales/lookups", async (
            IHandler<GetCounterLookupsQuery, CounterLookupsDto> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GetCounterLookupsQuery(), cancellationToken)));

        _ = app.MapPost("/api/counter-sales", async (
            RecordCounterSaleCommand command,
            IHandler<RecordCounterSaleCommand, CounterSaleDto> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(command, cancellationToken)));

        // text may be null. take defaults to 6 when omitted; any supplied value, including zero or
        // a negative number, is passed through unchecked.
        _ = app.MapGet("/api/search", async (
            string? text,
            int? take,
            IHandler<GlobalSearchQuery, IReadOnlyList<GlobalSearchResultDto>> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GlobalSearchQuery(text, take ?? 6), cancellationToken)));

        _ = app.MapGet("/api/products/{id:guid}", async (
            Guid id,
            IHandler<GetProductByIdQuery, ProductDto?> handler,
            CancellationToken cancellationToken) =>
        {
            ProductDto? product = await handler.HandleAsync(new GetProductByIdQuery(id), cancellationToken);
            return product is null ? Results.NotFound() : Results.Ok(product);
        });

        // from and to are required DateOnly query values, so omitting either fails binding with
        // 400, while text is an optional filter.
        _ = app.MapGet("/api/audit-log", async (
            DateOnly from,
            DateOnly to,
            string? text,
            IHandler<GetAuditLogQuery, IReadOnlyList<AuditEntryDto>> handler,
            CancellationToken cancellationToken) =>
            TypedResults.Ok(await handler.HandleAsync(new GetAuditLogQuery(from, to, text), cancellationToken)));

        // thirdId is an optional filter; when absent the query receives null.
        _ = app.MapGet("/api/payments", async (Guid? thirdId, IHandler<GetPaymentsQuery, IReadOnlyList<PaymentDto>> handler) =>
            Results.Ok(await handler.HandleAsync(new GetPaymentsQuery(thirdId))));

        _ = app.MapGet("/api/payments/{id:guid}", async (Guid id, IHandler<GetPaymentByIdQuery, PaymentDto?> handler) =>
        {
            PaymentDto? payment = await handler.HandleAsync(new GetPaymentByIdQuery(id));
            return payment is null ? Results.NotFound() : Results.Ok(payment);
        });

        _ = app.MapPost("/api/payments", async (IHandler<RegisterPaymentCommand, PaymentDto> handler, RegisterPaymentRequest request) =>
        {
            PaymentDto? payment = await handler.HandleAsync(new RegisterPaymentCommand(request.Type, request.Number, request.Date, request.ThirdId, request.ExerciceId, request.PaymentMethodId, request.Amount, request.IsAdvance, request.Reference, request.Notes));
            return Results.Created($"/api/payments/{payment.Id}", payment);
        });

        // This is the only route that catches handler exceptions itself. A DomainException becomes
        // a 400 problem carrying its message. A concurrency conflict on save becomes a 409 telling
        // the user the invoices changed and to refresh balances and retry. Any other exception
        // still reaches the global exception handler.
        _ = app.MapPost("/api/payments/settle", async (SettleInvoicesCommand command, IHandler<SettleInvoicesCommand, PaymentDto> handler, CancellationToken cancellationToken) =>
        {
            try
            {
                PaymentDto? payment = await handler.HandleAsync(command, cancellationToken);
                return Results.Created($"/api/payments/{payment.Id}", payment);
            }
            catch (SmartManagement.Domain.Exceptions.DomainException exception)
            {
                return Results.Problem(exception.Message, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException)
            {
                return Results.Problem("Les factures ont été modifiées. Actualisez les soldes puis réessayez.", statusCode: StatusCodes.Status409Conflict);
            }
        });

        // Validate and cancel answer 200 with the updated payment returned by the handler;
        // failures are not mapped here.
        _ = app.MapPost("/api/payments/{id:guid}/validate", async (Guid id, IHandler<ValidatePaymentCommand, PaymentDto> handler) =>
            Results.Ok(await handler.HandleAsync(new ValidatePaymentCommand(id))));

        _ = app.MapPost("/api/payments/{id:guid}/cancel", async (Guid id, IHandler<CancelPaymentCommand, PaymentDto> handler) =>
            Results.Ok(await handler.HandleAsync(new CancelPaymentCommand(id))));

        // The payment comes from the route, while the target document and amount come from the
        // body.
        _ = app.MapPost("/api/payments/{id:guid}/allocations", async (Guid id, IHandler<AllocatePaymentCommand, PaymentDto> handler, AllocatePaymentRequest request) =>
            Results.Ok(await handler.HandleAsync(new AllocatePaymentCommand(id, request.DocumentId, request.Amount))));

        // Both the payment id and the allocation id come from the route, and the response is the
        // whole updated payment rather than the allocation.
        _ = app.MapPost("/api/payments/{id:guid}/allocations/{allocationId:guid}/cancel", async (Guid id, Guid allocationId, IHandler<CancelPaymentAllocationCommand, PaymentDto> handler) =>
            Results.Ok(await handler.HandleAsync(new CancelPaymentAllocationCommand(id, allocationId))));
    }
}
