using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Mail;

namespace SmartManagement.Client.Wpf.Coordinators;

/// <summary>Impression des écrans : aperçu des modèles du poste, attente affichée et envoi par e-mail.</summary>
public interface IPrintCoordinator
{
    /// <summary>Travail en cours, partagé avec la fenêtre principale.</summary>
    IBusyService Busy { get; }

    /// <summary>Devise des montants imprimés.</summary>
    string Currency { get; }

    /// <summary>Dossier des modèles du poste.</summary>
    string TemplatesFolder { get; }

    /// <summary>Ouvre l'aperçu du premier modèle trouvé parmi <paramref name="templateNames"/>.</summary>
    Task PreviewAsync(string title, IDictionary<string, object?> data, params string[] templateNames);

    /// <summary>
    /// Produit les documents <paramref name="additionalDocuments"/> (noms de modèles) : aperçu, ou, avec
    /// <paramref name="openMailClient"/>, message prérempli par <paramref name="mail"/> avec les documents joints.
    /// </summary>
    Task PreviewAsync(string title, IDictionary<string, object?> data, MailDraft mail, bool openMailClient,
        IReadOnlyList<string> additionalDocuments);
}
