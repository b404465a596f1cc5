namespace SmartManagement.Client.Wpf.Services;

/// <summary>Où travaillent les services métier du poste.</summary>
public enum ClientMode
{
    /// <summary>Mono-poste : les handlers tournent dans l'application, sur la base du poste.</summary>
    Local,

    /// <summary>Multi-poste : les services appellent l'API du serveur.</summary>
    Remote
}
