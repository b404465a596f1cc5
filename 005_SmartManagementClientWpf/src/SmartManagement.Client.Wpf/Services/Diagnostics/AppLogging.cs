/*
 * Sets up the global Serilog logger to write daily files under the local application data folder.
 * It then hooks the WPF dispatcher, the AppDomain and the TaskScheduler so that unhandled and
 * unobserved exceptions are logged. Configure has to run before anything logs, and Shutdown
 * flushes the file sink at exit. OpenFolder shows the log folder in Explorer.
 */
using System.IO;
using System.Reflection;
using Serilog;
using Serilog.Events;

namespace SmartManagement.Client.Wpf.Services.Diagnostics;

/// <summary>Journalisation de l'application de bureau (Serilog) :
/// fichiers journaliers rotatifs dans le profil local, capture des exceptions
/// non gérées.</summary>
internal static class AppLogging
{
    /// <summary>Dossier des journaux : hors dossier installé (accorder un droit
    /// d'écriture n'est pas souhaitable).</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SmartManagement", "Logs");

    public static void Configure(System.Windows.Application application)
    {
        // Information and above is kept, but sources whose context starts with "Microsoft" or
        // "System.Net.Http" are kept only from Warning. Serilog inserts the date into
        // "client-.log" for each day's file. Each file is capped at 1024³ = 1,073,741,824 bytes,
        // and at most 30 files are retained.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
            .WriteTo.File(Path.Combine(Folder, "client-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                retainedFileCountLimit: 30)
            .CreateLogger();
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        Log.Information("Démarrage de SmartManagement {Version} sur {Machine} ({User})",
            version, Environment.MachineName, Environment.UserName);
        // UI-thread exceptions go to OnDispatcherUnhandledException, which can keep the app alive.
        // AppDomain exceptions can only be logged as Fatal. If ExceptionObject is not an
        // Exception, the cast yields null and only the message is written.
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "Erreur fatale non gérée");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Erreur non observée d'une tâche en arrière-plan");
            // This event fires for faulted tasks whose exception was never read. Marking it
            // observed after logging ends its handling here.
            e.SetObserved();
        };
    }

    /// <summary>Vide les tampons du sink fichier.</summary>
    public static void Shutdown()
    {
        Log.Information("Arrêt de Smart-mill Flow");
        Log.CloseAndFlush();
    }

    /// <summary>Ouvre le dossier des journaux dans l'explorateur de fichiers.</summary>
    public static void OpenFolder()
    {
        // Explorer needs the folder to exist, so it is created first. The path is quoted so spaces
        // in the profile path survive.
        Directory.CreateDirectory(Folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", $"\"{Folder}\"") { UseShellExecute = true });
    }

    private static void OnDispatcherUnhandledException(
        object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Erreur non gérée sur le thread de l'interface");
        // Setting Handled stops WPF from shutting the application down. The box shows only the
        // innermost exception's message, plus the log folder where the full detail went.
        e.Handled = true;
        System.Windows.MessageBox.Show(
            $"Une erreur inattendue s'est produite :\n{e.Exception.GetBaseException().Message}\n\n" +
            $"Le détail a été enregistré dans le journal (Aide › Journaux d'erreurs) :\n{Folder}",
            "Smart-mill Flow", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}
