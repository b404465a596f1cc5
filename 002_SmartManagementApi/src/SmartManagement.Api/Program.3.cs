/*
 * Boots and runs the HTTP API host: it sets up Serilog, registers services, rate-limit and HSTS
 * options, builds the request pipeline, maps the endpoints, then blocks in RunAsync until
 * shutdown. A request passes through request logging, the exception handler, HTTPS redirection,
 * the rate limiter, a hand-written CORS middleware and HSTS (unless the dev bypass is on) before
 * reaching an endpoint. Each endpoint lambda only binds route, query or body values into a query
 * or command record and passes it to an injected IHandler, so business rules live in the handlers.
 * Registration order is traversal order, so moving a Use call changes which responses it sees.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Serilog;
using SmartManagement.Api.Endpoints;
using SmartManagement.Application;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Domain;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure;

public partial class Program
{
    /// <summary>
    /// Runs all startup inside one try so that a failure while building or running the host is
    /// logged as Fatal instead of escaping unlogged, and the finally block flushes the sinks on
    /// every exit path.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // Console (stdout) reste toujours actif.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(formatProvider: System.Globalization.CultureInfo.InvariantCulture)
            .CreateBootstrapLogger();

        // The console-only bootstrap logger above covers anything logged before this point; from
        // here Log.Logger is replaced by the full logger with both console and file sinks.
        try
        {
            // Console + fichier rotatif (Logs/smartmanagement-*.log,
            // niveau Information, 30 jours de rétention).
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Console(formatProvider: System.Globalization.CultureInfo.InvariantCulture)
                .WriteTo.File(
                    path: Path.Combine(AppContext.BaseDirectory, "Logs", "smartmanagement-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    outputTemplate:
                        "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] " +
                        "[cid:{CorrelationId}] [uid:{TenantCompanyId}] " +
                        "[{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                    buffered: false,
                    flushToDiskInterval: TimeSpan.FromSeconds(2),
                    formatProvider: System.Globalization.CultureInfo.InvariantCulture)
                .CreateLogger();

            var builder = WebApplication.CreateBuilder(args);

            // Routes the framework's ILogger output through the static Log.Logger built above, so
            // host and ASP.NET Core messages land in the same console and file sinks.
            builder.Host.UseSerilog();

            // Mode service Windows.
            builder.Host.UseWindowsService(options =>
            {
                // UseWindowsService takes effect only when the process is started by the Windows
                // service manager; run from a console, the host behaves as a normal console app,
                // so one binary serves both modes.
                options.ServiceName = "SmartManagement";
            });

            // Each call returns the service collection, so the chain registers application,
            // infrastructure (fed with the configuration), endpoint metadata and OpenAPI document
            // generation in that order.
            builder.Services
                .AddApplication()
                .AddInfrastructure(builder.Configuration)
                .AddEndpointsApiExplorer()
                .AddOpenApi();

            // Only the options are set here; the Strict-Transport-Security header is sent only if
            // UseHsts is added to the pipeline, which happens further down unless
            // RunningExternal() is true.
            builder.Services.AddHsts(options =>
            {
                options.Preload = true;
                options.IncludeSubDomains = true;
                options.MaxAge = TimeSpan.FromDays(365);
            });

            builder.Services.AddRateLimiter(options =>
            {
                // Applies to every policy below: a rejected request gets 429 instead of the
                // library's default 503.
                options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

                // Runs for every rejection, whatever the policy. It sets Retry-After to 300
                // seconds only when no earlier code already set that header, so a more specific
                // value is never overwritten.
                options.OnRejected = (context, ct) =>
                {
                    if (!context.HttpContext.Response.Headers.ContainsKey("Retry-After"))
                    {
                        context.HttpContext.Response.Headers.RetryAfter = "300";
                    }
                    return ValueTask.CompletedTask;
                };
                // Each AddFixedWindowLimiter call here creates one counter shared by all callers
                // of that policy, not one per client. QueueLimit 0 means excess requests are
                // rejected at once rather than waiting; for example, the 501st request within the
                // same one-second window of "taken" gets 429 immediately. A named policy only
                // limits endpoints that reference it by name.
                options.AddFixedWindowLimiter("taken", o =>
                {
                    o.PermitLimit = 500;
                    o.Window = TimeSpan.FromSeconds(1);
                    o.QueueLimit = 0;
                    o.AutoReplenishment = true;
                });
                // Protection brute-force login : 10 slots / 5 min.
                options.AddFixedWindowLimiter("auth-login", o =>
                {
                    // With 10 permits per 5-minute window, the 11th login attempt in that window
                    // is rejected, and the 300-second Retry-After from OnRejected matches the
                    // window length.
                    o.PermitLimit = 10;
                    o.Window = TimeSpan.FromMinutes(5);
                    o.QueueLimit = 0;
                    o.AutoReplenishment = true;
                });
                options.AddFixedWindowLimiter("help", o =>
                {
                    // Allows 60 requests per one-minute window across all callers of endpoints
                    // tagged "help".
                    o.PermitLimit = 60;
                    o.Window = TimeSpan.FromMinutes(1);
                    o.QueueLimit = 0;
                    o.AutoReplenishment = true;
                });
            });

            var app = builder.Build();

            // Registered first so it wraps everything after it, including the exception handler,
            // and logs one event per request with its final outcome.
            app.UseSerilogRequestLogging(options =>
            {
                options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
                {
                    // Reads the value another component stored under the
                    // "SmartManagement.ApiToken.Id" item key; when nothing was stored, the literal
                    // "(none)" is logged instead of null.
                    diagnosticContext.Set("ThirdId",
                        httpContext.Items["SmartManagement.ApiToken.Id"]?.ToString() ?? "(none)");
                };
                // Replaces the default completion message, so the text shows only the path and
                // ThirdId. Properties such as status code and elapsed time remain attached to the
                // event.
                options.MessageTemplate = "Processing {RequestPath} [ThirdId={ThirdId}]";
            });
            if (app.Environment.IsDevelopment())
            {
                app.MapOpenApi();  // /openapi/v1.json
            }

            // Traduit les exceptions en réponses HTTP structurées
            // (RFC 7807 Problem Details) et les journalise.
            // En dev, renvoie le stack trace complet dans le body.
            app.UseExceptionHandler(errorApp =>
            {
                errorApp.Run(async context =>
                {
            // The feature carries the exception caught further down the pipeline; if it is absent,
            // exception is null and the switch below falls through to the 500 arm.
            var exHandle = context.Features.Get<IExceptionHandlerPathFeature>();
            var exception = exHandle?.Error;

            // Content negotiation — les clients qui négocient application/json
            // reçoivent le JSON, les autres du texte brut.
            var acceptsJson = context.Request.Headers.Accept.Any(a =>
                a is not null && a.Contains("application/json", StringComparison.OrdinalIgnoreCase));

            // Arms are tested top to bottom and the first match wins, so a type listed earlier
            // takes precedence over any base type listed later. For example, an
            // InvalidOperationException maps to 409 with its own message, a KeyNotFoundException
            // to 404, a cancellation to 499, and anything unlisted (including a null exception) to
            // a generic 500 text.
            var (statusCode, title) = exception switch
            {
                DomainException => (
                    StatusCodes.Status400BadRequest,
                    exception.Message),
                ConcurrencyConflictException =>
                    (StatusCodes.Status409Conflict,
                     $"Conflit de concurrence. {exception.Message}"),
                InvalidOperationException io =>
                    (StatusCodes.Status409Conflict,
                     io.Message ?? "Conflit de concurrence ou incohérence interne."),
                UnauthorizedAccessException =>
                    (StatusCodes.Status401Unauthorized, "Non authentifié."),
                KeyNotFoundException =>
                    (StatusCodes.Status404NotFound,
                     exception.Message ?? "Ressource introuvable."),
                OperationCanceledException =>
                    (StatusCodes.Status499ClientClosedRequest,
                     "Requête annulée par le client."),
                _ =>
                    (StatusCodes.Status500InternalServerError,
                     "Erreur interne. Vérifier les logs serveur avec le " +
                     "ThirdId propagé dans la réponse.")
            };

            // Only in Development does the title also carry the exception type name and message,
            // e.g. "Non authentifié. (UnauthorizedAccessException: ...)". Elsewhere clients see
            // only the fixed or mapped title.
            if (builder.Environment.IsDevelopment() && exception is not null)
            {
                title = $"{title} ({exception.GetType().Name}: {exception.Message})";
            }

            // Logs every handled exception at Error level, whatever status it was mapped to; the
            // Title argument is the possibly extended title from the step above.
            Log.Error(exception,
                "Processing {RequestPath}: {Title}",
                context.Request.Path,
                title);

            // Builds an anonymous object shaped like a problem-details body. detail holds the full
            // exception text, stack trace included, only in Development and is null elsewhere, and
            // requestId reuses the same item key and "(none)" fallback as the request-log
            // enrichment.
            var problem = new
            {
                type = $"/errors/{statusCode}",
                title,
                status = statusCode,
                detail = builder.Environment.IsDevelopment()
                    ? exception?.ToString()
                    : null,
                extensions = new
                {
                    requestId = context.Items["SmartManagement.ApiToken.Id"]?.ToString()
                        ?? "(none)",
                }
            };
            // The status must be set before the body is written, because writing the body starts
            // the response and fixes its headers.
            context.Response.StatusCode = statusCode;
            // A client whose Accept header has no value containing application/json, including one
            // that sends no Accept header at all, gets the two-line plain-text form instead of
            // JSON.
            if (acceptsJson)
            {
                await context.Response.WriteAsJsonAsync(problem);
            }
            else
            {
                await context.Response.WriteAsync(
                    $"{title}\nRequestId: {problem.extensions.requestId}");
            }
                });
            });

            // Runs after the exception handler, so a failure here is still turned into a
            // structured response; rate limiting comes next, before the CORS middleware and the
            // endpoints.
            app.UseHttpsRedirection();
            app.UseRateLimiter();

            // Répond aux requêtes OPTIONS preflight et expose les headers
            // non-safelisted (Retry-After, X-Pagination-*).
            app.Use(async (ctx, next) =>
            {
                // These headers are set before calling next so they are present on every response
                // that passes through here. A response the rate limiter rejects earlier in the
                // pipeline never reaches this middleware.
                ctx.Response.Headers.AccessControlAllowOrigin = "*";
                ctx.Response.Headers.AccessControlExposeHeaders =
                    "Retry-After, X-Pagination-Total, X-Pagination-Page, X-Pagination-PageSize";
                // Preflight requests are answered here with 204 by echoing back the method and
                // headers the browser asked for; returning without calling next keeps them from
                // reaching any endpoint.
                if (ctx.Request.Method == "OPTIONS")
                {
                    ctx.Response.Headers.AccessControlAllowMethods = ctx.Request.Headers.AccessControlRequestMethod;
                    ctx.Response.Headers.AccessControlAllowHeaders = ctx.Request.Headers.AccessControlRequestHeaders;
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
                await next();
                // After the downstream pipeline has run, a 429 produced further down gets the
                // expose list assigned again, keeping Retry-After readable by browser scripts on
                // that response.
                if (ctx.Response.StatusCode == StatusCodes.Status429TooManyRequests)
                {
                    ctx.Response.Headers.AccessControlExposeHeaders =
                        "Retry-After, X-Pagination-Total, X-Pagination-Page, X-Pagination-PageSize";
                }
            });

            // Returns true only when the environment is Development and DevAuth:Bypass equals
            // "true" in any letter case; a missing key gives null, which compares unequal, so the
            // result is false.
            bool RunningExternal()
            {
                var bypass = builder.Configuration["DevAuth:Bypass"];
                var nonProd = app.Environment.IsDevelopment();
                return nonProd && string.Equals(bypass, "true", StringComparison.OrdinalIgnoreCase);
            }

            // HSTS is added in every case except the Development bypass combination, so production
            // always sends the header configured in AddHsts.
            if (!RunningExternal())
            {
                app.UseHsts();
            }

            // Si `DevAuth__Bypass=true`, la ligne du DevUser doit exister
            // dans la DB avant la première requête.
            if (app.Environment.IsDevelopment() && string.Equals(
                    builder.Configuration["DevAuth:Bypass"],
                    "true", StringComparison.OrdinalIgnoreCase))
            {
                // Awaited before any endpoint is mapped and before RunAsync, so seeding finishes
                // before the server accepts its first request.
                await EnsureSeedAsync(app);
            }

            // Passes CancellationToken.None, so the handler keeps running even if the client
            // disconnects, unlike the endpoints below, which forward the request's token.
            app.MapGet("/api/thirds/{thirdId:guid}/open-items", async (
                Guid thirdId,
                IHandler<GetOpenItemsQuery, IReadOnlyList<OpenItemDto>> handler) =>
                Results.Ok(await handler.HandleAsync(new GetOpenItemsQuery(thirdId), CancellationToken.None)));

            app.MapGet("/health", () => Results.Ok(new { status = "Healthy" }));

            // Every parameter is optional. Missing paging values default to page 1, size 50,
            // ascending, so "/api/products?search=x" builds PageRequest(1, 50, "x", null, false)
            // with a null status filter.
            app.MapGet("/api/products", async (
                int? pageNumber,
                int? pageSize,
                string? search,
                string? sortBy,
                bool? descending,
                ProductStatus? status,
                IHandler<BrowseProductsQuery, PagedResult<ProductDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new BrowseProductsQuery(
                        new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false),
                        status),
                    cancellationToken)));

            // Unlike the products endpoint, type is non-nullable, so it is a required query value;
            // a missing or unparsable value fails parameter binding with 400 before the handler
            // runs. Paging defaults are the same 1, 50 and ascending.
            app.MapGet("/api/thirds", async (
                int? pageNumber,
                int? pageSize,
                string? search,
                string? sortBy,
                bool? descending,
                ThirdType type,
                IHandler<BrowseThirdsQuery, PagedResult<ThirdDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new BrowseThirdsQuery(
                        new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false),
                        type),
                    cancellationToken)));

            // side is required, while type, status and exerciceId are nullable filters passed
            // through unchanged, so an omitted one reaches the handler as null.
            app.MapGet("/api/documents", async (
                int? pageNumber,
                int? pageSize,
                string? search,
                string? sortBy,
                bool? descending,
                ThirdType side,
                DocumentType? type,
                DocumentStatus? status,
                Guid? exerciceId,
                IHandler<BrowseDocumentsQuery, PagedResult<CommercialDocumentSummaryDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new BrowseDocumentsQuery(
                        new PageRequest(pageNumber ?? 1, pageSize ?? 50, search, sortBy, descending ?? false),
                        side,
                        type,
                        status,
                        exerciceId),
                    cancellationToken)));

            // An ids value that is absent or empty is passed as null, so the handler sees a single
            // "no id filter" case; exactBarcode and stockOnly default to false.
            app.MapGet("/api/documents/lookups/products", async (
                string? search,
                Guid? id,
                bool? exactBarcode,
                [FromQuery] Guid[]? ids,
                bool? stockOnly,
                IHandler<SearchProductsQuery, IReadOnlyList<DocumentProductDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new SearchProductsQuery(
                        search,
                        id,
                        exactBarcode ?? false,
                        ids is { Length: > 0 } ? ids : null,
                        stockOnly ?? false),
                    cancellationToken)));

            // type is required; rootOnly defaults to false, and the nullable id and excludeId go
            // to the handler as given.
            app.MapGet("/api/documents/lookups/thirds", async (
                ThirdType type,
                string? search,
                Guid? id,
                bool? rootOnly,
                Guid? excludeId,
                IHandler<SearchThirdsQuery, IReadOnlyList<DocumentThirdDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new SearchThirdsQuery(type, search, id, rootOnly ?? false, excludeId),
                    cancellationToken)));

            app.MapGet("/api/thirds/{id:guid}", async (
                Guid id,
                IHandler<GetThirdByIdQuery, ThirdDto> handler,
                CancellationToken cancellationToken) =>
            {
                var third = await handler.HandleAsync(new GetThirdByIdQuery(id), cancellationToken);
                // A null result from the handler becomes 404; otherwise the third is returned with
                // 200.
                return third is null ? Results.NotFound() : Results.Ok(third);
            });

            // The query record is bound from the JSON request body because it is a complex type on
            // a POST; the handler's row list is returned as-is with 200.
            app.MapPost("/api/reports/document-lines", async (
                GetDocumentLinesReportQuery query,
                IHandler<GetDocumentLinesReportQuery, IReadOnlyList<DocumentLineReportRowDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            app.MapPost("/api/reports/invoices", async (
                GetInvoicesReportQuery query,
                IHandler<GetInvoicesReportQuery, IReadOnlyList<InvoiceReportRowDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            app.MapPost("/api/reports/payments", async (
                GetPaymentsReportQuery query,
                IHandler<GetPaymentsReportQuery, IReadOnlyList<PaymentReportRowDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            app.MapGet("/api/reports/lookups", async (
                IHandler<GetReportLookupsQuery, ReportLookupsDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(new GetReportLookupsQuery(), cancellationToken)));

            app.MapGet("/api/dashboard", async (
                IHandler<GetDashboardQuery, DashboardDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(new GetDashboardQuery(), cancellationToken)));

            app.MapPost("/api/accounting/export", async (
                GetAccountingExportQuery query,
                IHandler<GetAccountingExportQuery, AccountingExportDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            app.MapGet("/api/commissions/rates", async (
                IHandler<GetCommissionRatesQuery, CommissionRatesDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(new GetCommissionRatesQuery(), cancellationToken)));

            app.MapPost("/api/commissions/rates", async (
                SaveCommissionRateCommand command,
                IHandler<SaveCommissionRateCommand, CommissionRateDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(command, cancellationToken)));

            // The handler's boolean is the whole outcome: true gives 204 with no body, false gives
            // 404.
            app.MapDelete("/api/commissions/rates/{id:guid}", async (
                Guid id,
                IHandler<DeleteCommissionRateCommand, bool> handler,
                CancellationToken cancellationToken) =>
                await handler.HandleAsync(new DeleteCommissionRateCommand(id), cancellationToken)
                    ? Results.NoContent()
                    : Results.NotFound());

            app.MapGet("/api/promotions", async (
                IHandler<GetPromotionsQuery, PromotionsDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(new GetPromotionsQuery(), cancellationToken)));

            app.MapPost("/api/promotions", async (
                SavePromotionCommand command,
                IHandler<SavePromotionCommand, PromotionDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(command, cancellationToken)));

            // Follows the same contract as the commission-rate delete: true yields 204 and false
            // yields 404.
            app.MapDelete("/api/promotions/{id:guid}", async (
                Guid id,
                IHandler<DeletePromotionCommand, bool> handler,
                CancellationToken cancellationToken) =>
                await handler.HandleAsync(new DeletePromotionCommand(id), cancellationToken)
                    ? Results.NoContent()
                    : Results.NotFound());

            app.MapPost("/api/reports/commissions", async (
                GetCommissionsReportQuery query,
                IHandler<GetCommissionsReportQuery, IReadOnlyList<CommissionReportRowDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            app.MapPost("/api/reports/order-backlog", async (
                GetOrderBacklogQuery query,
                IHandler<GetOrderBacklogQuery, IReadOnlyList<OrderBacklogRowDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            // year, period and regime are required integers, while a missing prorata becomes 100m
            // before the query is built.
            app.MapGet("/api/vat-deductions", async (
                int year,
                int period,
                int regime,
                decimal? prorata,
                IHandler<GetVatDeductionsQuery, VatDeductionStatementDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(
                    new GetVatDeductionsQuery(year, period, regime, prorata ?? 100m),
                    cancellationToken)));

            // asOf is forwarded as null when omitted, leaving the choice of reference date to the
            // handler.
            app.MapGet("/api/reminders/candidates", async (
                DateOnly? asOf,
                IHandler<GetReminderCandidatesQuery, IReadOnlyList<ReminderCandidateDto>> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(new GetReminderCandidatesQuery(asOf), cancellationToken)));

            // Returns the handler's boolean in a 200 body rather than translating it into a status
            // code, unlike the delete endpoints.
            app.MapPost("/api/reminders", async (
                RecordPaymentReminderCommand command,
                IHandler<RecordPaymentReminderCommand, bool> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(command, cancellationToken)));

            app.MapPost("/api/dashboard/charts", async (
                GetDashboardChartsQuery query,
                IHandler<GetDashboardChartsQuery, DashboardChartsDto> handler,
                CancellationToken cancellationToken) =>
                TypedResults.Ok(await handler.HandleAsync(query, cancellationToken)));

            // The endpoints mapped so far use unversioned "/api/..." paths; from here on, each
            // extension method receives the "api/v1" prefix for its own group of routes.
            app.MapCollaboratorsEndpoints("api/v1");

            app.MapUsersEndpoints("api/v1");
            app.MapProductCategoriesEndpoints("api/v1");
            app.MapPointageTypesEndpoints("api/v1");
            app.MapInventoryUnitsEndpoints("api/v1");
            app.MapInventoryLocationsEndpoints("api/v1");
            app.MapStockOperationsEndpoints("api/v1");

            // These calls only register route mappings, so their relative order matters only if
            // two of them map the same method and path.
            app.MapThirdInvoicesEndpoints("api/v1");
            app.MapDocumentCheckEndpoints("api/v1");
            app.MapExercicesEndpoints("api/v1");
            app.MapTemplatesEndpoints("api/v1");
            app.MapAuthEndpoints("api/v1");
            app.MapAdminImageAssetsEndpoints("api/v1");
            app.MapCompanySettingsEndpoints("api/v1");
            app.MapWorkingTimeSchedulesEndpoints("api/v1");
            app.MapCompanyEndpoints("api/v1");
            app.MapCompanyArchivalEndpoints("api/v1");
            app.MapSectionsEndpoints("api/v1");
            app.MapInventorySessionsEndpoints("api/v1");
            app.MapPointagesEndpoints("api/v1");
            app.MapPerformanceEndpoints("api/v1");

            app.MapWorkTypesEndpoints("api/v1");
            app.MapWorkTicketsEndpoints("api/v1");
            app.MapDishesEndpoints("api/v1");
            app.MapAuditReportsEndpoints("api/v1");
            app.MapDefectsCatalogEndpoints("api/v1");

            app.MapAttendanceEndpoints("api/v1");
            app.MapManagerEndpoints("api/v1");

            app.MapHelpEndpoints("api/v1");

            // Blocks until the host shuts down, for example on service stop or Ctrl+C; an
            // exception thrown from here is caught below and logged as Fatal.
            await app.RunAsync();
        }
        catch (Exception ex)
        {
            // ex.Message is passed as the message template, so any braces in it are treated as
            // template placeholders rather than literal text.
            Log.Fatal(ex, ex.Message);
        }
        finally
        {
            // Flushes and disposes the file and console sinks on every exit path, so the last
            // events reach the disk before the process ends.
            Log.CloseAndFlush();
        }
    }
}
