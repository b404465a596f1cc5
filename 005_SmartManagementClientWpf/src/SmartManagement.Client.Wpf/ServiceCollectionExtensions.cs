/*
 * Registers the WPF client's services with the dependency injection container. Shared UI services
 * such as navigation, notifications, printing, mail and updates are always added. The connection
 * mode then selects one of two sets of business services: Remote clients get API-backed
 * implementations sharing one HttpClient, while other modes get local implementations. In local
 * mode, every IHandler<,> already in the collection is also wrapped in a session-renewal
 * decorator. View models and views are added by separate extension methods.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SmartManagement.Application;
using SmartManagement.Application.Security;
using SmartManagement.Client.Wpf.Coordinators;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Local;
using SmartManagement.Client.Wpf.Services.Mail;
using SmartManagement.Client.Wpf.Services.Notifications;
using SmartManagement.Client.Wpf.Services.Printing;
using SmartManagement.Client.Wpf.Services.Remote;
using SmartManagement.Client.Wpf.Services.Updates;
using SmartManagement.Infrastructure.Security;
using SmartManagement.Client.Wpf.ViewModels;
using SmartManagement.Client.Wpf.Views;
using Mitenia.Sdk.Wpf.Utils;

namespace SmartManagement.Client.Wpf
{
    /// <summary>
    /// Services de la couche WPF. En mono-poste les services métier travaillent
    /// directement sur la base ; en multi-poste ils appellent l'API.
    /// </summary>
    internal static class ServiceCollectionExtensions
    {
        /// <summary>
        /// In local mode this decorates only IHandler&lt;,&gt; registrations that are already
        /// present, so handlers must be registered before this method is called. Handlers added
        /// afterwards stay undecorated.
        /// </summary>
        internal static IServiceCollection AddWpfServices(
            this IServiceCollection services, ConnectionSettings connection)
        {
            services.AddSingleton<INavigationContext, NavigationContext>();
            services.AddSingleton<ClientAccess>();
            services.AddSingleton<INotificationService, NotificationService>();
            services.AddSingleton<IBusyService, BusyService>();
            services.AddSingleton<IPrintService, PrintService>();
            services.AddSingleton<IMailService, MailService>();
            services.AddSingleton<IMailCoordinator, MailCoordinator>();
            services.AddSingleton<UpdateCoordinator>();
            services.AddSingleton<LicenseCoordinator>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<IPrintCoordinator, PrintCoordinator>();
            services.AddSingleton<IPaymentDialogCoordinator, PaymentDialogCoordinator>();
            // This is a factory because SessionRenewal needs values resolved at runtime: the
            // SecuritySession and a description of the "SmartManagement" connection string
            // produced by connection.Describe. As a singleton, both are read once, on first
            // resolve.
            services.AddSingleton(sp => new SessionRenewal(
                sp,
                sp.GetRequiredService<SecuritySession>(),
                connection.Describe(sp.GetRequiredService<IConfiguration>().GetConnectionString("SmartManagement"))));

            // Remote mode returns early from this branch. It therefore gets no handler decoration,
            // no IDatabaseBackupService and no scoped AccountService.
            if (connection.Mode == ClientMode.Remote)
            {
                // HttpClient des services métier (→ API)
                services.AddSingleton<SecurityHttpHandler>();
                // Remote services share one HttpClient whose requests all pass through
                // SecurityHttpHandler. Relative paths resolve against ApiBaseUrl, and the client
                // allows a 5-minute timeout for slow calls. An ApiBaseUrl that is not an absolute
                // URI throws UriFormatException when the client is first resolved.
                services.AddSingleton(sp => new System.Net.Http.HttpClient(
                    sp.GetRequiredService<SecurityHttpHandler>())
                {
                    BaseAddress = new Uri(connection.ApiBaseUrl),
                    Timeout = TimeSpan.FromMinutes(5),
                });

                services.AddSingleton<IAccountingService, RemoteAccountingService>();
                services.AddSingleton<IReminderService, RemoteReminderService>();
                services.AddSingleton<IDashboardService, RemoteDashboardService>();
                services.AddSingleton<IExerciceService, RemoteExerciceService>();
                services.AddSingleton<IParametersService, RemoteParametersService>();
                services.AddSingleton<IReportService, RemoteReportService>();
                services.AddSingleton<IBrowseService, RemoteBrowseService>();
                services.AddSingleton<IPaymentService, RemotePaymentService>();
                services.AddSingleton<IDocumentService, RemoteDocumentService>();
                services.AddSingleton<IAuditService, RemoteAuditService>();
                services.AddSingleton<ICounterService, RemoteCounterService>();
                services.AddSingleton<IStockMovementService, RemoteStockMovementService>();
                services.AddSingleton<IProductService, RemoteProductService>();
                services.AddSingleton<IThirdService, RemoteThirdService>();
                services.AddSingleton<ICompanyArchiveService, RemoteCompanyArchiveService>();
                services.AddSingleton<ICompanyService, RemoteCompanyService>();
                services.AddSingleton<IWorkspaceService, RemoteWorkspaceService>();
                services.AddSingleton<IAccountService, RemoteAccountService>();
                return services;
            }

            // Les handlers IHandler<,> sont décorés pour renouveler la session avant chaque appel.
            AddSessionRenewalToHandlers(services);

            services.AddSingleton<IDatabaseBackupService, LocalDatabaseBackupService>();
            services.AddSingleton<IAccountingService, LocalAccountingService>();
            services.AddSingleton<IReminderService, LocalReminderService>();
            services.AddSingleton<IDashboardService, LocalDashboardService>();
            services.AddSingleton<IExerciceService, LocalExerciceService>();
            services.AddSingleton<IParametersService, LocalParametersService>();
            services.AddSingleton<IReportService, LocalReportService>();
            services.AddSingleton<IBrowseService, LocalBrowseService>();
            services.AddSingleton<IPaymentService, LocalPaymentService>();
            services.AddSingleton<IDocumentService, LocalDocumentService>();
            services.AddSingleton<IAuditService, LocalAuditService>();
            services.AddSingleton<ICounterService, LocalCounterService>();
            services.AddSingleton<IStockMovementService, LocalStockMovementService>();
            services.AddSingleton<IProductService, LocalProductService>();
            services.AddSingleton<IThirdService, LocalThirdService>();
            services.AddSingleton<ICompanyArchiveService, LocalCompanyArchiveService>();
            services.AddSingleton<ICompanyService, LocalCompanyService>();
            services.AddSingleton<IWorkspaceService, LocalWorkspaceService>();
            services.AddSingleton<IAccountService, LocalAccountService>();
            // Unlike the singletons above, the concrete AccountService gets one instance per scope
            // and is resolved by its own type, not through an interface.
            services.AddScoped<AccountService>();
            return services;
        }

        /// <summary>
        /// Each matching descriptor is replaced with a factory descriptor of the same service type
        /// and lifetime. The factory builds the original handler first, then passes it to
        /// SessionRenewalDecorator&lt;TIn,TOut&gt; as the inner instance.
        /// </summary>
        private static void AddSessionRenewalToHandlers(IServiceCollection services)
        {
            // ToArray takes a snapshot, because the loop removes and adds descriptors and would
            // otherwise change the collection while enumerating it.
            foreach (var handler in services.Where(d => d.ServiceType.IsGenericType &&
                         d.ServiceType.GetGenericTypeDefinition() == typeof(IHandler<,>)).ToArray())
            {
                var factory = handler.ImplementationFactory;
                var implementation = handler.ImplementationType;
                // A descriptor with neither a factory nor a type is an instance registration, so
                // it is left as it is and never decorated.
                if (factory is null && implementation is null) continue;

                // The decorator is closed over the handler's own type arguments. For example,
                // IHandler<A,B> becomes SessionRenewalDecorator<A,B>.
                var decorator = typeof(SessionRenewalDecorator<,>)
                    .MakeGenericType(handler.ServiceType.GenericTypeArguments);
                // The replacement is appended at the end of the collection. If several descriptors
                // share a service type, their relative order can therefore change.
                services.Remove(handler);
                services.Add(new ServiceDescriptor(handler.ServiceType, provider =>
                {
                    var inner = factory is not null
                        ? factory(provider)
                        : ActivatorUtilities.CreateInstance(provider, implementation!);
                    // The inner handler is passed as an explicit constructor argument. Any other
                    // decorator constructor parameters are resolved from the provider.
                    return ActivatorUtilities.CreateInstance(provider, decorator, inner);
                }, handler.Lifetime));
            }
        }

        /// <summary>
        /// AppViewModel is a single shared instance, while each request for a company card view
        /// model gets a new one.
        /// </summary>
        internal static IServiceCollection AddWpfViewModels(this IServiceCollection services)
        {
            services.AddSingleton<AppViewModel>();
            services.AddTransient<CompanyCardViewModel>();
            return services;
        }

        internal static IServiceCollection AddWpfViews(this IServiceCollection services)
        {
            services.AddTransient<CompanyCardView>();
            return services;
        }
    }
}
