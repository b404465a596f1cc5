/*
 * Hosts the HTTP API. It sets up logging, binds and checks configuration sections, picks the
 * database provider, registers one scoped handler per command or query, and configures rate
 * limiting, session-token authentication and CORS. After the app is built, a temporary scope
 * prepares the database before any request is served: it creates the schema or runs migrations,
 * then seeds data. Each request then passes through correlation-id, CORS, response-header (outside
 * Development only), request-logging, error-mapping, rate-limiting, HTTPS-redirect and
 * authentication middleware in that order. It then reaches a minimal-API endpoint that turns
 * route, query and body values into a command or query and hands it to its handler. Any exception
 * escaping startup or the run loop is logged as fatal, and the log is flushed on exit.
 */
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Serilog;
using SmartManagement.Application.Commands;
using SmartManagement.Application.Exceptions;
using SmartManagement.Domain.Abstractions;
using SmartManagement.Infrastructure.Messaging.Options;
using SmartManagement.Application.Queries;
using SmartManagement.Application.Services;
using SmartManagement.Domain.Enums;
using SmartManagement.Infrastructure.Options;
using SmartManagement.Infrastructure.Persistence;
using SmartManagement.Infrastructure.Repositories;
using SmartManagement.Domain.Licensing;
using SmartManagement.Infrastructure.Security;
using Serilog.Events;
using System.Threading.RateLimiting;

// Sends Serilog's own internal failures to standard error, because problems inside the logging
// pipeline cannot be reported through that pipeline.
Serilog.Debugging.SelfLog.Enable(static message => Console.Error.WriteLine(message));

// Temporary console logger, so anything logged before the host is built still has somewhere to go,
// including the fatal entry written by the catch block. UseSerilog below replaces it with the full
// configuration once the host starts.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .CreateBootstrapLogger();

try
{
    // Rooting content at the executable's directory makes configuration files resolve the same way
    // whichever working directory the process was launched from. ResolvePath uses the same base
    // for relative option paths.
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = AppContext.BaseDirectory
    });
    // The services parameter lets the logger pull sinks or enrichers that are registered in
    // dependency injection, so the final logger exists only once the container is built.
    builder.Host.UseSerilog((context, services, config) =>
    {
        // Configuration is read first and the console and daily file sinks are then added in code,
        // so any sinks listed in configuration run alongside these two. The file sink puts the
        // date into the name before the extension, keeps 14 files, and is opened shared so more
        // than one process can write to it.
        config
            .ReadFrom.Configuration(context.Configuration)
            .ReadFrom.Services(services)
            .Enrich.FromLogContext()
            .WriteTo.Console()
            .WriteTo.File(
                path: Path.Combine(AppContext.BaseDirectory, "logs", "smartmanagement-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                shared: true);
    });

    // Enum.IsDefined rejects a value that binds but matches no DatabaseProvider member, such as a
    // number with no member behind it. ValidateOnStart checks the section as the host starts even
    // if nothing has asked for it by then.
    builder.Services
        .AddOptions<PersistenceProviderOptions>()
        .Bind(builder.Configuration.GetSection(PersistenceProviderOptions.SectionName))
        .Validate(options => Enum.IsDefined(options.Provider), "PersistenceProvider.Provider has an invalid value.")
        .ValidateOnStart();

    // After binding, both file-system paths are made absolute before anyone reads them. A relative
    // "TestData" becomes the executable directory plus TestData, and a rooted path passes through
    // unchanged.
    builder.Services
        .AddOptions<DatabaseInitializationOptions>()
        .Bind(builder.Configuration.GetSection(DatabaseInitializationOptions.SectionName))
        .PostConfigure(options =>
        {
            // ResolvePath is a local function declared after Build further down. C# allows the
            // call before the declaration, and this callback only runs when the options are first
            // resolved during startup.
            options.TestDataDirectory = ResolvePath(options.TestDataDirectory);
            options.InventoryExportFile = ResolvePath(options.InventoryExportFile);
        });

    // The license section is checked against the data-annotation attributes on its options type.
    // Because of ValidateOnStart, an invalid section stops the host from starting instead of
    // failing on first use.
    builder.Services
        .AddOptions<LicenseGuardOptions>()
        .Bind(builder.Configuration.GetSection(LicenseGuardOptions.SectionName))
        .ValidateDataAnnotations()
        .ValidateOnStart();

    // RabbitMQ settings are only bound and never validated here, so keys missing from
    // configuration leave the properties at whatever the options type initializes them to.
    builder.Services
        .AddOptions<RabbitMqOptions>()
        .Bind(builder.Configuration.GetSection(RabbitMqOptions.SectionName));

    // EF Core runs this callback when it builds options for a context. It reads the validated
    // provider each time, and every branch returns right after configuring, so exactly one
    // provider is applied per context.
    builder.Services
        .AddDbContext<SmartManagementDbContext>((serviceProvider, options) =>
        {
            var persistence = serviceProvider
                .GetRequiredService<Microsoft.Extensions.Options.IOptions<PersistenceProviderOptions>>()
                .Value;

            switch (persistence.Provider)
            {
                case DatabaseProvider.SqlServer:
                    // When no SmartManagementSql connection string is configured, a local
                    // development connection string is used instead. Every branch ignores the same
                    // EF Core warning event, so switching provider does not change which warnings
                    // are raised.
                    options.UseSqlServer(
                        serviceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
                            .GetConnectionString("SmartManagementSql")
                        ?? "Server=(localdb)\\MSSQLLocalDB;Database=SmartManagement.Api.Test1;Trusted_Connection=True;TrustServerCertificate=True")
                        .ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Metadata.RelationalEventId.NavigationBaseIncludeIgnored));
                    return;

                case DatabaseProvider.PostgreSql:
                    // PostgreSQL migrations are looked up in this API assembly, which is why the
                    // name of the assembly holding Program is passed as the migrations assembly.
                    options.UseNpgsql(
                        serviceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
                            .GetConnectionString("SmartManagementPostgres")
                        ?? "Host=localhost;Port=5432;Database=SmartManagement;Username=postgres;Password=<password>",
                        npgsql => npgsql.MigrationsAssembly(typeof(Program).Assembly.GetName().Name))
                        .ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Metadata.RelationalEventId.NavigationBaseIncludeIgnored));
                    return;

                case DatabaseProvider.MySql:
                    // The connection string is kept in a variable because it is needed twice: once
                    // to connect and once for ServerVersion.AutoDetect. AutoDetect opens a
                    // connection to read the server version whenever this branch runs.
                    var mySqlConnectionString = serviceProvider
                        .GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
                        .GetConnectionString("SmartManagementMySql")
                        ?? "Server=localhost;Port=3306;Database=SmartManagement;User ID=root;Password=<password>";

                    options.UseMySql(
                        mySqlConnectionString,
                        ServerVersion.AutoDetect(mySqlConnectionString),
                        mySql => mySql.MigrationsAssembly(typeof(Program).Assembly.GetName().Name))
                        .ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Metadata.RelationalEventId.NavigationBaseIncludeIgnored));
                    return;

                case DatabaseProvider.SQLite:
                    // SQLite gets no migrations assembly because startup builds its schema with
                    // EnsureCreated instead of migrations. Without a configured connection string
                    // it falls back to a relative database file path.
                    options.UseSqlite(
                        serviceProvider.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()
                            .GetConnectionString("SmartManagementSql")
                        ?? "Data Source=.\\Data\\smartmanagement.db")
                        .ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Metadata.RelationalEventId.NavigationBaseIncludeIgnored));
                    return;

                default:
                    // The validation above only proves the value is a defined enum member. An enum
                    // member added without a case here throws on first context creation, with a
                    // message naming the provider.
                    throw new InvalidOperationException($"Provider persistant non pris en charge: {persistence.Provider}.");
            }
        });

    builder.Services.AddInfrastructure();
    builder.Services.AddScoped<ILicenseService, LicenseService>();
    // The database check is tagged ready so that the readiness endpoint runs it. The liveness
    // endpoint's predicate excludes it along with every other check.
    builder.Services.AddHealthChecks()
        .AddDbContextCheck<SmartManagementDbContext>("database", tags: ["ready"]);
    builder.Services.AddMemoryCache();
    // Handlers are scoped, so each request gets its own instances. Within a request they share
    // that request's context with any other scoped service they resolve.
    builder.Services.AddScoped<CreateBackupCommandHandler>();
    builder.Services.AddScoped<RestoreBackupCommandHandler>();
    builder.Services.AddScoped<RabbitMqQueueValidationCommandHandler>();
    builder.Services.AddScoped<GetBackupsQueryHandler>();
    builder.Services.AddScoped<GetInventoryValuationReportQueryHandler>();
    builder.Services.AddScoped<GetStockReportQueryHandler>();
    builder.Services.AddScoped<GetLowStockReportQueryHandler>();
    builder.Services.AddScoped<GetExpiringLotsReportQueryHandler>();
    builder.Services.AddScoped<ProcessInventoryCountLineCommandHandler>();
    builder.Services.AddScoped<CreateUserCommandHandler>();
    builder.Services.AddScoped<UpdateUserCommandHandler>();
    builder.Services.AddScoped<CreateRoleCommandHandler>();
    builder.Services.AddScoped<UpdateRoleCommandHandler>();
    builder.Services.AddScoped<DeleteRoleCommandHandler>();
    builder.Services.AddScoped<ResetUserPasswordCommandHandler>();
    builder.Services.AddScoped<ChangeOwnPasswordCommandHandler>();
    builder.Services.AddScoped<AuthenticateUserQueryHandler>();
    builder.Services.AddScoped<GetPermissionsQueryHandler>();
    builder.Services.AddScoped<GetRolesQueryHandler>();
    builder.Services.AddScoped<GetUsersQueryHandler>();
    builder.Services.AddScoped<GetProductsQueryHandler>();
    builder.Services.AddScoped<GetProductQueryHandler>();
    builder.Services.AddScoped<GetProductStockReferenceQueryHandler>();
    builder.Services.AddScoped<CreateProductCommandHandler>();
    builder.Services.AddScoped<ImportProductsCommandHandler>();
    builder.Services.AddScoped<UpdateProductCommandHandler>();
    builder.Services.AddScoped<DeleteProductCommandHandler>();
    builder.Services.AddScoped<GetWarehousesQueryHandler>();
    builder.Services.AddScoped<GetWarehouseQueryHandler>();
    builder.Services.AddScoped<CreateWarehouseCommandHandler>();
    builder.Services.AddScoped<UpdateWarehouseCommandHandler>();
    builder.Services.AddScoped<DeleteWarehouseCommandHandler>();
    builder.Services.AddScoped<GetExerciceCourantQueryHandler>();
    builder.Services.AddScoped<GetExercicesHistoryQueryHandler>();
    builder.Services.AddScoped<CloseExerciceCommandHandler>();
    builder.Services.AddScoped<GetStockMovementsQueryHandler>();
    builder.Services.AddScoped<GetStockMovementsReportQueryHandler>();
    builder.Services.AddScoped<CreateStockMovementCommandHandler>();
    builder.Services.AddScoped<CreateNumberingPolicyCommandHandler>();
    builder.Services.AddScoped<PreviewNumberingPolicyQueryHandler>();
    builder.Services.AddScoped<RegisterEstimateCommandHandler>();
    builder.Services.AddScoped<RegisterDepositPaymentCommandHandler>();
    builder.Services.AddScoped<RegisterInterStoreTransferCommandHandler>();
    builder.Services.AddScoped<VoidInterStoreTransferCommandHandler>();
    builder.Services.AddScoped<ConvertEstimateToInvoiceCommandHandler>();
    builder.Services.AddScoped<ChangeDocumentStatusCommandHandler>();
    builder.Services.AddScoped<RecordPaymentCommandHandler>();
    builder.Services.AddScoped<GetJournalEntriesQueryHandler>();
    builder.Services.AddScoped<GetTreasuryBalanceQueryHandler>();
    builder.Services.AddScoped<RegisterExpenseCommandHandler>();

    // Registers every FluentValidation validator found in the assembly that holds
    // CreateBackupCommandValidator. Among the endpoints below, only the backup endpoint asks for a
    // validator directly.
    builder.Services.AddValidatorsFromAssemblyContaining<CreateBackupCommandValidator>();
    builder.Services.AddControllers();
    builder.Services.AddProblemDetails();
    builder.Services.AddRateLimiter(options =>
    {
        // Rejected requests get 429 instead of the rate limiter's default 503.
        options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        // Login attempts are counted per client IP plus trimmed, lower-cased form username: eight
        // per one-minute window with a queue of zero. The ninth attempt inside a window is
        // rejected at once and the window refills by itself. When the body is not form-encoded, as
        // with JSON, the username part is "anonymous", so all such requests from one IP share a
        // single bucket.
        options.AddPolicy("auth", httpContext =>
        {
            // Requests with no remote address are grouped together under "unknown".
            var clientIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var userName = httpContext.Request.HasFormContentType
                && httpContext.Request.Form.TryGetValue("username", out var form)
                ? form.ToString().Trim().ToLowerInvariant()
                : "anonymous";
            // A username made only of spaces trims to an empty string and is folded into
            // "anonymous" as well, so blank names cannot open fresh buckets.
            var userScope = string.IsNullOrWhiteSpace(userName) ? "anonymous" : userName;

            return RateLimitPartition.GetFixedWindowLimiter(
                partitionKey: $"{clientIp}:{userScope}",
                factory: _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 8,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                    AutoReplenishment = true
                });
        });
        // Partitions by IP plus the first 16 hex characters of a SHA-256 hash of the whole
        // Authorization header, so the raw token is never used as a partition key. Each partition
        // gets 600 requests per minute. Two different tokens from one IP get separate budgets,
        // while requests without the header share that IP's "anonymous" budget.
        options.AddPolicy("api", httpContext =>
        {
            var clientIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var bearerToken = httpContext.Request.Headers.Authorization.ToString();
            var scope = string.IsNullOrWhiteSpace(bearerToken)
                ? "anonymous"
                : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(bearerToken)))[..16];

            return RateLimitPartition.GetFixedWindowLimiter(
                partitionKey: $"{clientIp}:{scope}",
                factory: _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 600,
                    Window = TimeSpan.FromMinutes(1),
                    QueueLimit = 0,
                    AutoReplenishment = true
                });
        });
    });
    // The session-token scheme is also the default scheme, so UseAuthentication runs this handler
    // for every request to build the user.
    builder.Services.AddAuthentication("SessionToken")
        .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, SmartManagement.Api.Security.SessionTokenAuthenticationHandler>("SessionToken", _ => { });
    builder.Services.AddAuthorization(options =>
    {
        // The fallback policy applies to every endpoint without authorization metadata of its own.
        // Endpoints below that do not call AllowAnonymous therefore answer 401 to requests without
        // a valid session.
        options.FallbackPolicy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
            .RequireAuthenticatedUser()
            .Build();
    });
    // Singleton, so one token service instance serves the whole process and any state it holds is
    // shared by all requests.
    builder.Services.AddSingleton<SmartManagement.Api.Security.ISessionTokenService, SmartManagement.Api.Security.SessionTokenService>();
    builder.Services.AddOpenApi();

    var corsPolicyName = "FlutterDesktop";
    builder.Services.AddCors(options =>
    {
        options.AddPolicy(corsPolicyName, policy =>
        {
            // An explicit Cors:AllowedOrigins list wins. LoopbackAllowedOrigins is read only when
            // that section yields nothing.
            var configuredOrigins = builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>()
                ?? builder.Configuration.GetSection("LoopbackAllowedOrigins").Get<string[]>();

            // An empty list counts as unconfigured and falls through to the loopback rule below.
            if (configuredOrigins is { Length: > 0 })
            {
                policy.WithOrigins(configuredOrigins)
                    .AllowAnyHeader()
                    .AllowAnyMethod();
                return;
            }

            policy.SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    && (uri.Host == "localhost" || uri.Host == "127.0.0.1" || uri.IsLoopback))
                .AllowAnyHeader()
                .AllowAnyMethod();
        });
    });

    var app = builder.Build();

    // A rooted path is returned as is; any other path is combined with the executable directory.
    string ResolvePath(string path) => Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);

    // Reading Value runs the Validate rule registered above, so an undefined provider throws here,
    // inside the try, and is logged as fatal.
    var persistenceOptions = app.Services
        .GetRequiredService<Microsoft.Extensions.Options.IOptions<PersistenceProviderOptions>>()
        .Value;
    // Resolving these options also runs the PostConfigure step, so both paths are absolute by the
    // time the seeder receives them.
    var databaseInitializationOptions = app.Services
        .GetRequiredService<Microsoft.Extensions.Options.IOptions<DatabaseInitializationOptions>>()
        .Value;

    {
        // A scope is created by hand because no request scope exists yet. The closing brace
        // disposes the scope, the context and everything resolved from it before the pipeline is
        // set up.
        using var scope = app.Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<SmartManagementDbContext>();
        // The audit source comes from the root provider, not from this scope, and its AuditContext
        // is assigned before any schema or seed work. The value stays on that shared instance
        // after the block ends.
        var auditInterceptor = app.Services.GetRequiredService<IAuditEntrySource>();
        auditInterceptor.AuditContext = await SmartManagement.Api.Security.SessionTokenAuthenticationHandler.TryResolveSystemAuditContextAsync(dbContext);

        // SQLite databases are built straight from the model with EnsureCreated, which does
        // nothing when the database already exists. Every other provider applies its pending
        // migrations instead.
        if (persistenceOptions.Provider == DatabaseProvider.SQLite)
        {
            await dbContext.Database.EnsureCreatedAsync();
        }
        else
        {
            await dbContext.Database.MigrateAsync();
        }

        // Seeding runs after the schema step so its tables exist. It receives the two paths
        // already resolved by PostConfigure.
        var seeder = scope.ServiceProvider.GetRequiredService<LegacyDataSeeder>();
        await seeder.SeedAsync(
            testDataDirectory: databaseInitializationOptions.TestDataDirectory,
            inventoryExportFile: databaseInitializationOptions.InventoryExportFile);
    }

    // Runs first so every later component sees a correlation id. A missing or blank
    // X-Correlation-Id is replaced with a new GUID in format N (32 hex digits, no dashes) and
    // written back into the request headers, where the request-logging enricher reads it.
    app.Use(async (context, next) =>
    {
        var correlationId = context.Request.Headers["X-Correlation-Id"].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = Guid.NewGuid().ToString("N");
            context.Request.Headers["X-Correlation-Id"] = correlationId;
        }

        // Set before next() because response headers can no longer be changed once a later
        // component starts writing the body.
        context.Response.Headers["X-Correlation-Id"] = correlationId;
        await next();
    });

    // CORS sits ahead of rate limiting and authentication, so preflight OPTIONS requests are
    // answered here without a session token and without using a rate-limit permit.
    app.UseCors(corsPolicyName);

    if (!app.Environment.IsDevelopment())
    {
        // Outside Development, every response gets these three headers. TryAdd leaves in place a
        // value that an earlier component already added.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.TryAdd("X-Content-Type-Options", "nosniff");
            context.Response.Headers.TryAdd("X-Frame-Options", "DENY");
            context.Response.Headers.TryAdd("Referrer-Policy", "same-origin");
            await next();
        });
    }

    app.UseSerilogRequestLogging(options =>
    {
        // Adds the correlation id and path to the single completion event that request logging
        // writes for each request.
        options.EnrichDiagnosticContext = (diagnosticContext, httpContext) =>
        {
            diagnosticContext.Set("CorrelationId", httpContext.Request.Headers["X-Correlation-Id"].ToString());
            diagnosticContext.Set("RequestPath", httpContext.Request.Path.ToString());
        };
        // The level is chosen in this order: an exception or any 5xx status gives Error, health
        // and OpenAPI paths drop to Verbose, and everything else is Information. A 503 from
        // /health/ready is still logged as Error because the status test comes first. Verbose
        // entries are written only if the configured minimum level allows them.
        options.GetLevel = (httpContext, elapsedMs, exception) =>
        {
            if (exception is not null)
            {
                return LogEventLevel.Error;
            }

            if (httpContext.Response.StatusCode >= StatusCodes.Status500InternalServerError)
            {
                return LogEventLevel.Error;
            }

            if (httpContext.Request.Path.StartsWithSegments("/health")
                || httpContext.Request.Path.StartsWithSegments("/openapi"))
            {
                return LogEventLevel.Verbose;
            }

            return LogEventLevel.Information;
        };
        // Elapsed is printed with four decimals, for example 12.3456 ms.
        options.MessageTemplate =
            "HTTP {RequestMethod} {RequestPath} responded {StatusCode} in {Elapsed:0.0000} ms";
    });

    if (app.Environment.IsDevelopment())
    {
        // In Development the developer page handles exceptions and the OpenAPI document is mapped
        // without authentication, so the problem-details mapping below applies only in other
        // environments.
        app.UseDeveloperExceptionPage();
        app.MapOpenApi().AllowAnonymous();
    }
    else
    {
        // Catches exceptions from the components after it and re-runs this branch to write a
        // problem+json body. The branches are checked in order: business rule, then database
        // update, then everything else.
        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                // The feature carries the caught exception and may be null. In that case neither
                // type test matches and the generic 500 response is written.
                var exceptionFeature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
                var exception = exceptionFeature?.Error;
                context.Response.ContentType = "application/problem+json";

                // Business rule failures become 400 with the exception's Code as the title. The
                // extensions, including the code entry, are attached only when Details has
                // entries, so a failure without details carries its code only in the title.
                if (exception is BusinessRuleException businessException)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    await Microsoft.AspNetCore.Http.TypedResults.Problem(
                        title: businessException.Code,
                        detail: businessException.Message,
                        statusCode: StatusCodes.Status400BadRequest,
                        extensions: businessException.Details.Count == 0
                            ? null
                            : new Dictionary<string, object?>
                            {
                                ["errors"] = businessException.Details,
                                ["code"] = businessException.Code
                            }).ExecuteAsync(context);
                    return;
                }

                if (exception is DbUpdateException dbUpdateException)
                {
                    // The inner exception's message is searched first, so the constraint names
                    // below are found whether EF Core wraps the provider error or not.
                    var message = dbUpdateException.InnerException?.Message ?? dbUpdateException.Message;
                    // Two constraint names are matched case-insensitively to return a specific
                    // message about a user still referenced by other data. Any other constraint
                    // gets a generic message, and the raw database text is not copied into the
                    // response.
                    var friendly =
                        (message.Contains("Btwins_And_Last_Name_IMP", StringComparison.OrdinalIgnoreCase) ||
                         message.Contains("UX_ExterneUsers_BtwinsAndLastName_NotNull", StringComparison.OrdinalIgnoreCase))
                            ? "Impossible de supprimer cet utilisateur car il est encore reference dans l'assistant comptabilite ou d'autres donnees."
                            : "Operation impossible a cause d'une contrainte de base de donnees.";

                    context.Response.StatusCode = StatusCodes.Status409Conflict;
                    await Microsoft.AspNetCore.Http.TypedResults.Problem(
                        title: "DATABASE_CONSTRAINT",
                        detail: friendly,
                        statusCode: StatusCodes.Status409Conflict,
                        extensions: new Dictionary<string, object?>
                        {
                            ["code"] = "DATABASE_CONSTRAINT"
                        }).ExecuteAsync(context);
                    return;
                }

                // Anything else becomes a 500 with a fixed message and code, so exception text is
                // not sent to the client.
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await Microsoft.AspNetCore.Http.TypedResults.Problem(
                    title: "INTERNAL_ERROR",
                    detail: "Une erreur interne est survenue.",
                    statusCode: StatusCodes.Status500InternalServerError,
                    extensions: new Dictionary<string, object?>
                    {
                        ["code"] = "INTERNAL_ERROR"
                    }).ExecuteAsync(context);
            });
        });
    }
    // Rate limiting runs before authentication, so a rejected request never reaches the token
    // handler. Its partition callbacks can therefore use only the connection and raw headers, not
    // the authenticated user.
    app.UseRateLimiter();
    // Because this comes after the rate limiter, a limited plain-HTTP request gets 429 rather than
    // a redirect.
    app.UseHttpsRedirection();
    // Authentication must come before authorization so the fallback policy sees the user built
    // from the session token.
    app.UseAuthentication();
    app.UseAuthorization();
    // The predicate excludes every registered check, so liveness answers Healthy whenever the
    // process can serve a request, whatever the state of the database.
    app.MapHealthChecks("/health/live", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
    {
        Predicate = _ => false
    }).AllowAnonymous();
    // Readiness runs only checks tagged ready, such as the database check registered above, and
    // uses a custom JSON writer instead of the plain status text.
    app.MapHealthChecks("/health/ready", new Microsoft.AspNetCore.Diagnostics.HealthChecks.HealthCheckOptions
    {
        Predicate = check => check.Tags.Contains("ready"),
        ResponseWriter = async (context, report) =>
        {
            context.Response.ContentType = "application/json";
            // Each check is listed with its status, description and duration in milliseconds.
            // Exception messages are included only when the status code is 500 or above, which the
            // health middleware sets for an Unhealthy report (503 by default). A healthy or
            // degraded report therefore carries null there.
            var response = new
            {
                status = report.Status.ToString(),
                totalDurationMs = report.TotalDuration.TotalMilliseconds,
                checks = report.Entries.Select(entry => new
                {
                    name = entry.Key,
                    status = entry.Value.Status.ToString(),
                    description = entry.Value.Description,
                    durationMs = entry.Value.Duration.TotalMilliseconds,
                    exception = context.Response.StatusCode >= StatusCodes.Status500InternalServerError
                        ? entry.Value.Exception?.Message
                        : null
                })
            };

            await context.Response.WriteAsJsonAsync(response);
        }
    }).AllowAnonymous();

    // Validates the command with FluentValidation before the handler runs and groups errors by
    // property. Two failed rules on Password produce {"Password": [first message, second message]}
    // in a 400 validation problem, and the handler is not called.
    app.MapPost("/api/backup", async (
        CreateBackupRequest request,
        IValidator<CreateBackupCommand> validator,
        CreateBackupCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        var command = new CreateBackupCommand(request.Directory, request.Password);
        var validation = await validator.ValidateAsync(command, cancellationToken);
        if (!validation.IsValid)
        {
            return Microsoft.AspNetCore.Http.TypedResults.ValidationProblem(
                validation.Errors.GroupBy(x => x.PropertyName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.ErrorMessage).ToArray()));
        }

        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateBackup")
    .Produces<CreateBackupResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    // No validator is resolved here; the handler receives the file and password exactly as posted.
    app.MapPost("/api/restore", async (
        RestoreBackupRequest request,
        RestoreBackupCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new RestoreBackupCommand(request.File, request.Password), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("RestoreBackup")
    .Produces<RestoreBackupResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    // Open to unauthenticated callers and the only endpoint here bound to the "auth" policy, which
    // allows eight attempts per minute per partition.
    app.MapPost("/api/auth/login", async (
        LoginRequest request,
        AuthenticateUserQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(
            new AuthenticateUserQuery(request.Username, request.Password),
            cancellationToken);

        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("AuthenticateUser")
    .AllowAnonymous()
    .RequireRateLimiting("auth")
    .Produces<AuthResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    // FromBody makes the request record bind from the JSON body; the handler's result is returned
    // with 200.
    app.MapPost("/api/users", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateUserRequest request,
        CreateUserCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(
            new CreateUserCommand(request.UserName, request.Password, request.RoleId),
            cancellationToken);

        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateUser")
    .Produces<CreateUserResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapGet("/api/users", async (
        GetUsersQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetUsersQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetUsers")
    .Produces<IReadOnlyList<UserListItemResult>>(StatusCodes.Status200OK);

    // The :guid constraint makes a non-GUID segment fail route matching, so such URLs get 404
    // without reaching the handler. The route id, not a body field, names the user to update.
    app.MapPut("/api/users/{userId:guid}", async (
        Guid userId,
        [Microsoft.AspNetCore.Mvc.FromBody] UpdateUserRequest request,
        UpdateUserCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        await handler.Handle(new UpdateUserCommand(userId, request.UserName, request.Password, request.RoleId), cancellationToken);
        return Microsoft.AspNetCore.Http.Results.NoContent();
    })
    .WithName("UpdateUser")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent);

    app.MapPost("/api/roles", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateRoleRequest request,
        CreateRoleCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // A null Permissions value is replaced with an empty collection, so the handler never
        // receives null. The update endpoint below applies the same rule.
        var result = await handler.Handle(new CreateRoleCommand(request.Name, request.Permissions ?? []), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateRole")
    .Produces<CreateRoleResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapGet("/api/roles", async (
        GetRolesQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetRolesQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetRoles")
    .Produces<IReadOnlyList<RoleListItemResult>>(StatusCodes.Status200OK);

    app.MapPut("/api/roles/{roleId:guid}", async (
        Guid roleId,
        [Microsoft.AspNetCore.Mvc.FromBody] UpdateRoleRequest request,
        UpdateRoleCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The role id comes only from the route, and null permissions become an empty collection
        // as on create. Success answers 204 with no body.
        await handler.Handle(new UpdateRoleCommand(roleId, request.Name, request.Permissions ?? []), cancellationToken);
        return Microsoft.AspNetCore.Http.Results.NoContent();
    })
    .WithName("UpdateRole")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent);

    app.MapDelete("/api/roles/{roleId:guid}", async (
        Guid roleId,
        DeleteRoleCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Any failure must surface as an exception to reach the error mapping; normal completion
        // always answers 204.
        await handler.Handle(new DeleteRoleCommand(roleId), cancellationToken);
        return Microsoft.AspNetCore.Http.Results.NoContent();
    })
    .WithName("DeleteRole")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent);

    app.MapPost("/api/users/{userId:guid}/reset-password", async (
        Guid userId,
        [Microsoft.AspNetCore.Mvc.FromBody] ResetUserPasswordRequest request,
        ResetUserPasswordCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The new password goes only to the handler and is never echoed back; success answers 204.
        await handler.Handle(new ResetUserPasswordCommand(userId, request.NewPassword), cancellationToken);
        return Microsoft.AspNetCore.Http.Results.NoContent();
    })
    .WithName("ResetUserPassword")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent);

    app.MapGet("/api/permissions", async (
        GetPermissionsQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Returns the permission names as a list of strings, typically used to fill the
        // Permissions lists of the role endpoints.
        var result = await handler.Handle(new GetPermissionsQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetPermissions")
    .Produces<IReadOnlyList<string>>(StatusCodes.Status200OK);

    app.MapGet("/api/products", async (
        GetProductsQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetProductsQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetProducts")
    .Produces<IReadOnlyList<ProductListItemResult>>(StatusCodes.Status200OK);

    app.MapGet("/api/products/{productId:guid}", async (
        Guid productId,
        GetProductQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetProductQuery(productId), cancellationToken);
        // A null result from the handler means there is no such product and becomes 404.
        return result is null
            ? Microsoft.AspNetCore.Http.Results.NotFound()
            : Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetProduct")
    .Produces<ProductDetailResult>(StatusCodes.Status200OK)
    .Produces(StatusCodes.Status404NotFound);

    app.MapGet("/api/products/{productId:guid}/stock-reference", async (
        Guid productId,
        Guid? warehouseId,
        GetProductStockReferenceQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // warehouseId is an optional query value and reaches the handler as null when absent. A
        // null result becomes 404, just as for the product lookup.
        var result = await handler.Handle(new GetProductStockReferenceQuery(productId, warehouseId), cancellationToken);
        return result is null
            ? Microsoft.AspNetCore.Http.Results.NotFound()
            : Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetProductStockReference")
    .Produces<ProductStockReferenceResult>(StatusCodes.Status200OK)
    .Produces(StatusCodes.Status404NotFound);

    app.MapPost("/api/products", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateProductCommand command,
        CreateProductCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The command type itself is the request body, so every property it exposes can be set by
        // the caller.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateProduct")
    .Produces<CreateProductResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapPost("/api/products/import", async (
        [Microsoft.AspNetCore.Mvc.FromBody] ImportProductsRequest request,
        ImportProductsCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The rows arrive already parsed in the JSON body; FileName is passed alongside them and
        // this endpoint reads no file.
        var result = await handler.Handle(new ImportProductsCommand(request.FileName, request.Rows), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("ImportProducts")
    .Produces<ImportProductsResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapPut("/api/products/{productId:guid}", async (
        Guid productId,
        [Microsoft.AspNetCore.Mvc.FromBody] UpdateProductCommand command,
        UpdateProductCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The product id appears in both route and body. A mismatch is answered with a 400 keyed
        // productId before the handler runs.
        if (command.ProductId != productId)
        {
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["productId"] = ["productId du chemin et du corps doivent être identiques"]
            });
        }

        var result = await handler.Handle(command, cancellationToken);
        // The handler reports a failure through Error rather than an exception. It comes back as a
        // validation problem keyed on Name, for example {"Name": [error text]}.
        if (!string.IsNullOrWhiteSpace(result.Error))
        {
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
            {
                [nameof(UpdateProductCommand.Name)] = [result.Error]
            });
        }

        return Microsoft.AspNetCore.Http.Results.NoContent();
    })
    .WithName("UpdateProduct")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent);

    app.MapDelete("/api/products/{productId:guid}", async (
        Guid productId,
        bool? force,
        bool? confirm,
        DeleteProductCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // force and confirm default to false when absent from the query string.
        var result = await handler.Handle(
            new DeleteProductCommand(productId, force ?? false, confirm ?? false),
            cancellationToken);

        // Only the status "ok" gives 204. Any other status returns the handler's result with 200,
        // so the caller can read it.
        if (result.Status == "ok")
        {
            return Microsoft.AspNetCore.Http.Results.NoContent();
        }

        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("DeleteProduct")
    .Produces(StatusCodes.Status204NoContent)
    .Produces<DeleteProductResult>(StatusCodes.Status200OK);

    app.MapGet("/api/warehouses", async (
        GetWarehousesQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetWarehousesQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetWarehouses")
    .Produces<IReadOnlyList<WarehouseListItemResult>>(StatusCodes.Status200OK);

    app.MapGet("/api/warehouses/{warehouseId:guid}", async (
        Guid warehouseId,
        GetWarehouseQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // As with products, a null result means no such warehouse and becomes 404.
        var result = await handler.Handle(new GetWarehouseQuery(warehouseId), cancellationToken);
        return result is null
            ? Microsoft.AspNetCore.Http.Results.NotFound()
            : Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetWarehouse")
    .Produces<WarehouseDetailResult>(StatusCodes.Status200OK)
    .Produces(StatusCodes.Status404NotFound);

    app.MapPost("/api/warehouses", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateWarehouseCommand command,
        CreateWarehouseCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateWarehouse")
    .Produces<CreateWarehouseResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapPut("/api/warehouses/{warehouseId:guid}", async (
        Guid warehouseId,
        [Microsoft.AspNetCore.Mvc.FromBody] UpdateWarehouseCommand command,
        UpdateWarehouseCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The route and body ids must agree, as for products; a mismatch answers 400 keyed
        // warehouseId without calling the handler.
        if (command.WarehouseId != warehouseId)
        {
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["warehouseId"] = ["warehouseId du chemin et du corps doivent être identiques"]
            });
        }

        // The handler returns false when no warehouse matched the id, which becomes 404.
        var exists = await handler.Handle(command, cancellationToken);
        return exists ? Microsoft.AspNetCore.Http.Results.NoContent() : Microsoft.AspNetCore.Http.Results.NotFound();
    })
    .WithName("UpdateWarehouse")
    .ProducesValidationProblem()
    .Produces(StatusCodes.Status204NoContent)
    .Produces(StatusCodes.Status404NotFound);

    app.MapDelete("/api/warehouses/{warehouseId:guid}", async (
        Guid warehouseId,
        bool? force,
        bool? confirm,
        DeleteWarehouseCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // force and confirm default to false. Only the status "ok" gives 204; any other result is
        // returned with 200 for the caller to read.
        var result = await handler.Handle(
            new DeleteWarehouseCommand(warehouseId, force ?? false, confirm ?? false),
            cancellationToken);

        return result.Status == "ok"
            ? Microsoft.AspNetCore.Http.Results.NoContent()
            : Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("DeleteWarehouse")
    .Produces(StatusCodes.Status204NoContent)
    .Produces<DeleteWarehouseResult>(StatusCodes.Status200OK);

    app.MapGet("/api/exercices/current", async (
        GetExerciceCourantQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The current exercise needs no input; the handler's result is returned with 200.
        var result = await handler.Handle(new GetExerciceCourantQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetCurrentExercice")
    .Produces<CurrentExerciceResult>(StatusCodes.Status200OK);

    app.MapGet("/api/exercices/history", async (
        GetExercicesHistoryQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        var result = await handler.Handle(new GetExercicesHistoryQuery(), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetExercicesHistory")
    .Produces<IReadOnlyList<ExerciceHistoryItem>>(StatusCodes.Status200OK);

    app.MapPost("/api/exercices/close", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CloseExerciceRequest request,
        CloseExerciceCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The three request values go straight into the command. The declared 409 and 500
        // responses match the database-constraint and generic branches of the error mapping used
        // outside Development.
        var result = await handler.Handle(
            new CloseExerciceCommand(request.CarryOverPending, request.NextLabel, request.NextEndDate),
            cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CloseExercice")
    .Produces<CloseExerciceResult>(StatusCodes.Status200OK)
    .Produces(StatusCodes.Status401Unauthorized)
    .Produces(StatusCodes.Status403Forbidden)
    .Produces(StatusCodes.Status409Conflict)
    .Produces(StatusCodes.Status500InternalServerError);

    app.MapGet("/api/stock-movements", async (
        DateTime? from,
        DateTime? to,
        Guid? warehouseId,
        Guid? productId,
        SmartManagement.Domain.Enums.StockMovementType? type,
        Guid? linkedWarehouseId,
        string? sourceDocumentType,
        int? page,
        int? pageSize,
        GetStockMovementsQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // page defaults to 1 and pageSize to 25. The paging values sit before linkedWarehouseId
        // and sourceDocumentType in the query's constructor, unlike the order of the parameters
        // here.
        var result = await handler.Handle(new GetStockMovementsQuery(from, to, warehouseId, productId, type, page ?? 1, pageSize ?? 25, linkedWarehouseId, sourceDocumentType), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetStockMovements")
    .Produces<GetStockMovementsResponse>(StatusCodes.Status200OK);

    app.MapPost("/api/stock-movements", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateStockMovementRequest request,
        CreateStockMovementCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Each request field is copied one by one into the command, so a field added to the
        // request must also be passed here to reach the handler.
        var result = await handler.Handle(new CreateStockMovementCommand(
            request.Date,
            request.Type,
            request.ProductId,
            request.WarehouseId,
            request.Quantity,
            request.UnitCost,
            request.SourceDocumentId,
            request.Reason,
            request.Reference,
            request.CounterpartyWarehouseId), cancellationToken);
        // Answers 201 with a Location header built from the new movement id, for example
        // /api/stock-movements/{MovementId}.
        return Microsoft.AspNetCore.Http.TypedResults.Created($"/api/stock-movements/{result.MovementId}", result);
    })
    .WithName("CreateStockMovement")
    .Produces<CreateStockMovementResult>(StatusCodes.Status201Created)
    .ProducesValidationProblem();

    app.MapGet("/api/reports/stock-movements", async (
        DateTime? from,
        DateTime? to,
        Guid? warehouseId,
        Guid? productId,
        SmartManagement.Domain.Enums.StockMovementType? type,
        GetStockMovementsReportQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // All filters are optional query values and reach the report handler as null when absent;
        // there is no paging here, unlike the movement list.
        var result = await handler.Handle(new GetStockMovementsReportQuery(from, to, warehouseId, productId, type), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetStockMovementsReport")
    .Produces<StockMovementsReportResult>(StatusCodes.Status200OK);

    app.MapGet("/api/reports/stock", async (
        DateTime? at,
        Guid? warehouseId,
        GetStockReportQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // at and warehouseId are optional, so a request without them passes nulls and the handler
        // decides the defaults.
        var result = await handler.Handle(new GetStockReportQuery(at, warehouseId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetStockReport")
    .Produces<StockReportResult>(StatusCodes.Status200OK);

    app.MapGet("/api/reports/low-stock", async (
        decimal? threshold,
        Guid? warehouseId,
        GetLowStockReportQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // threshold is an optional decimal from the query string, passed as null when absent, for
        // example ?threshold=5.5.
        var result = await handler.Handle(new GetLowStockReportQuery(threshold, warehouseId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetLowStockReport")
    .Produces<LowStockReportResult>(StatusCodes.Status200OK);

    app.MapGet("/api/reports/expiring-lots", async (
        DateTime? from,
        DateTime? to,
        Guid? warehouseId,
        GetExpiringLotsReportQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The date range and warehouse are all optional and are forwarded as null when absent.
        var result = await handler.Handle(new GetExpiringLotsReportQuery(from, to, warehouseId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetExpiringLotsReport")
    .Produces<ExpiringLotsReportResult>(StatusCodes.Status200OK);

    app.MapGet("/api/reports/inventory-valuation", async (
        DateTime? at,
        Guid? warehouseId,
        GetInventoryValuationReportQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Same optional inputs as the stock report: a date and a warehouse, each null when not
        // given.
        var result = await handler.Handle(new GetInventoryValuationReportQuery(at, warehouseId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetInventoryValuationReport")
    .Produces<InventoryValuationReportResult>(StatusCodes.Status200OK);

    app.MapPost("/api/validate-queue", async (
        ValidateQueueRequest request,
        RabbitMqQueueValidationCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // DurationSeconds falls back to 180 when the JSON body omits it, through the default value
        // on the request record.
        var result = await handler.Handle(
            new RabbitMqQueueValidationCommand(request.QueueName, request.DurationSeconds),
            cancellationToken);

        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("ValidateQueue")
    .Produces<RabbitMqQueueValidationResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapGet("/api/backups", async (
        string? directory,
        GetBackupsQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // directory is optional and reaches the query as null when the query string does not name
        // one.
        var result = await handler.Handle(new GetBackupsQuery(directory), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetBackups")
    .Produces<GetBackupsResponse>(StatusCodes.Status200OK);

    app.MapGet("/api/inventory-counts/sheet", async (
        Guid inventoryId,
        Guid warehouseId,
        string? productType,
        string? stockCondition,
        string? familyName,
        string? search,
        SmartManagement.Application.Queries.GetInventoryCountSheetQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // inventoryId and warehouseId are non-nullable, so a request missing either fails binding
        // with 400 before the handler runs. The four text filters are optional.
        var result = await handler.Handle(
            new SmartManagement.Application.Queries.GetInventoryCountSheetQuery(
                inventoryId, warehouseId, productType, stockCondition, familyName, search),
            cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("GetInventoryCountSheet")
    .Produces<SmartManagement.Application.Queries.GetInventoryCountSheetResponse>(StatusCodes.Status200OK);

    app.MapPost("/api/inventory-counts/lines", async (
        SmartManagement.Application.Commands.ProcessInventoryCountLineCommand command,
        ProcessInventoryCountLineCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The command is bound straight from the JSON body and handed to the handler unchanged.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("ProcessInventoryCountLine")
    .Produces<SmartManagement.Application.Commands.ProcessInventoryCountLineResult>(StatusCodes.Status200OK);

    app.MapPost("/api/estimates/{estimateId:guid}/convert", async (
        Guid estimateId,
        ConvertEstimateToInvoiceCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The estimate id comes only from the route; the handler's result is returned with 200.
        var result = await handler.Handle(new ConvertEstimateToInvoiceCommand(estimateId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("ConvertEstimateToInvoice").Produces<ConvertEstimateToInvoiceResult>(200);

    app.MapGet("/api/estimates/{estimateId:guid}/conversion-status", async (
        Guid estimateId,
        SmartManagementDbContext dbContext,
        CancellationToken cancellationToken) =>
    {
        // Reads the context directly instead of going through a handler. It loads every invoice
        // whose FromDocumentId is this estimate and counts them: two linked invoices give
        // HasInvoice true and LinkedInvoiceCount 2, and none gives false and 0.
        var linkedInvoices = await dbContext.Documents
            .Where(d => d.FromDocumentId == estimateId && d.Type == SmartManagement.Domain.Enums.DocumentType.Facture)
            .ToListAsync(cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(new
        {
            EstimateId = estimateId,
            HasInvoice = linkedInvoices.Count > 0,
            LinkedInvoiceCount = linkedInvoices.Count
        });
    }).WithName("GetEstimateConversionStatus").Produces(200);

    app.MapPost("/api/documents/{documentId:guid}/status", async (
        Guid documentId,
        ChangeDocumentStatusRequest request,
        ChangeDocumentStatusCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The document id comes from the route and the action from the body; the handler
        // interprets the action.
        var result = await handler.Handle(new ChangeDocumentStatusCommand(documentId, request.Action), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("ChangeDocumentStatus").Produces<ChangeDocumentStatusResult>(200);

    app.MapPost("/api/payments", async (
        SmartManagement.Application.Commands.RecordPaymentCommand command,
        RecordPaymentCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The payment command is bound straight from the body with no mapping step in between.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("RecordPayment").Produces<SmartManagement.Application.Commands.RecordPaymentResult>(200);

    app.MapPost("/api/deposit-payments", async (
        SmartManagement.Application.Commands.RegisterDepositPaymentCommand command,
        RegisterDepositPaymentCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The deposit command is bound straight from the body with no mapping step in between.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("RegisterDepositPayment").Produces<SmartManagement.Application.Commands.RegisterDepositPaymentResult>(200);

    app.MapPost("/api/transfers/interstore", async (
        SmartManagement.Application.Commands.RegisterInterStoreTransferCommand command,
        RegisterInterStoreTransferCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The transfer command is bound straight from the body with no mapping step in between.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("RegisterInterStoreTransfer").Produces<SmartManagement.Application.Commands.RegisterInterStoreTransferResult>(200);

    app.MapPost("/api/transfers/interstore/{sourceDocumentId:guid}/void", async (
        Guid sourceDocumentId,
        VoidInterStoreTransferCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Only the source document id from the route identifies the transfer to void.
        var result = await handler.Handle(new VoidInterStoreTransferCommand(sourceDocumentId), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("VoidInterStoreTransfer").Produces<SmartManagement.Application.Commands.VoidInterStoreTransferResult>(200);

    app.MapGet("/api/journal", async (
        DateTime? from,
        DateTime? to,
        bool? balancedOnly,
        int? page,
        int? pageSize,
        GetJournalEntriesQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // balancedOnly reaches the query as null when absent, while page and pageSize default to 1
        // and 25 as in the stock-movement list.
        var result = await handler.Handle(new GetJournalEntriesQuery(from, to, balancedOnly, page ?? 1, pageSize ?? 25), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("GetJournalEntries").Produces<GetJournalEntriesResponse>(200);

    app.MapGet("/api/reports/treasury-balance", async (
        DateTime? from,
        DateTime? to,
        GetTreasuryBalanceQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Both dates are optional and are passed as null when missing from the query string.
        var result = await handler.Handle(new GetTreasuryBalanceQuery(from, to), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("GetTreasuryBalance").Produces<TreasuryBalanceResult>(200);

    app.MapPost("/api/numbering/policies", async (
        [Microsoft.AspNetCore.Mvc.FromBody] CreateNumberingPolicyRequest request,
        CreateNumberingPolicyCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // Document type, prefix and initial sequence are copied from the body into the command.
        var result = await handler.Handle(
            new CreateNumberingPolicyCommand(request.DocumentType, request.Prefix, request.InitialSequence),
            cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("CreateNumberingPolicy")
    .Produces<CreateNumberingPolicyResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapGet("/api/numbering/preview", async (
        NumberingType documentType,
        bool consume,
        PreviewNumberingPolicyQueryHandler handler,
        CancellationToken cancellationToken) =>
    {
        // documentType and consume have no defaults, so both must be in the query string or
        // binding fails with 400. consume is passed to the handler unchanged.
        var result = await handler.Handle(new PreviewNumberingPolicyQuery(documentType, consume), cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("PreviewNumberingPolicy")
    .Produces<PreviewNumberingPolicyResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    app.MapPost("/api/expenses", async (
        RegisterExpenseCommand command,
        RegisterExpenseCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The expense command is bound straight from the body and handed to the handler unchanged.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    }).WithName("RegisterExpense").Produces<RegisterExpenseResult>(200);

    app.MapPost("/api/estimates", async (
        RegisterEstimateCommand command,
        RegisterEstimateCommandHandler handler,
        CancellationToken cancellationToken) =>
    {
        // The estimate command is bound straight from the body and handed to the handler
        // unchanged.
        var result = await handler.Handle(command, cancellationToken);
        return Microsoft.AspNetCore.Http.TypedResults.Ok(result);
    })
    .WithName("RegisterEstimate")
    .Produces<RegisterEstimateResult>(StatusCodes.Status200OK)
    .ProducesValidationProblem();

    // Blocks until shutdown. The ValidateOnStart checks run as the host starts here, and a failure
    // throws into the catch below.
    app.Run();
}
catch (Exception ex)
{
    // Failures from options validation, schema work, seeding, host start or the run loop end here
    // and are logged as fatal instead of escaping.
    Log.Fatal(ex, "Smart Management API terminated unexpectedly.");
}
finally
{
    // Flushes buffered events, including any fatal entry, before the process exits.
    await Log.CloseAndFlushAsync();
}

/// <summary>
/// Request records are declared after the top-level statements. JSON body binding matches their
/// positional parameters case-insensitively by name.
/// </summary>
record ValidateQueueRequest(string QueueName, int DurationSeconds = 180);
/// <summary>
/// Pairs a file name with rows the client has already parsed, for the import endpoint.
/// </summary>
record ImportProductsRequest(string FileName, IReadOnlyList<ImportProductRow> Rows);
/// <summary>
/// Carries only the new password; the target user comes from the route.
/// </summary>
record ResetUserPasswordRequest(string NewPassword);
/// <summary>
/// Permissions is nullable so a body without it still binds; the role endpoints turn null into an
/// empty collection.
/// </summary>
record UpdateRoleRequest(string Name, IReadOnlyCollection<string>? Permissions);
