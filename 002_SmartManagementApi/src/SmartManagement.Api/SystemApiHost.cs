using Microsoft.Extensions.Hosting.WindowsServices;

namespace SmartManagement.Api;

/// <summary>Démarrage de l'hôte de l'API, en console comme en service Windows.</summary>
public static class SystemApiHost
{
    /// <summary>
    /// Le dossier de contenu (appsettings.json, sauvegardes) : celui de <c>--contentRoot</c> s'il est donné, sinon
    /// celui du programme, où qu'on le lance (un service Windows démarre dans le dossier système).
    /// </summary>
    public static string ResolveContentRootPath(string[] args)
    {
        var contentRoot = new ConfigurationBuilder().AddCommandLine(args).Build()[HostDefaults.ContentRootKey];
        return string.IsNullOrEmpty(contentRoot) || WindowsServiceHelpers.IsWindowsService()
            ? AppContext.BaseDirectory
            : Path.GetFullPath(contentRoot);
    }
}
