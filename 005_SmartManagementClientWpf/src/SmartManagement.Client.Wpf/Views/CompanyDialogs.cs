using System.Windows;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>Les boîtes de dialogue des dossiers : choix d'un dossier existant, création d'un nouveau.</summary>
public static class CompanyDialogs
{
    /// <summary>Le choix fait : <see cref="Company"/> nul demande la création d'un nouveau dossier.</summary>
    public sealed record Outcome(CompanyDto? Company);

    /// <summary>
    /// Propose les dossiers de la base (le dossier <paramref name="currentId"/> marqué « Ouvert », ou
    /// écarté avec <paramref name="excludeCurrent"/>) ; <c>null</c> si l'utilisateur annule.
    /// </summary>
    public static Outcome? Choose(IReadOnlyList<CompanyDto> companies, Guid? currentId, Window? owner, string? message,
        bool excludeCurrent, bool canCreate)
    {
        var items = companies
            .Where(c => !excludeCurrent || c.Id != currentId)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new CompanyChoiceItem(c, c.Id == currentId))
            .ToList();
        var window = new CompanyChoiceWindow(items, message, canCreate) { Owner = owner };
        window.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        return window.ShowDialog() == true ? new Outcome(window.Chosen) : null;
    }

    /// <summary>L'assistant de création d'un dossier ; <c>null</c> si l'utilisateur renonce.</summary>
    public static NewCompanyRequest? NewCompany(bool firstRun, Window? owner)
    {
        var window = new NewCompanyWizardWindow(new NewCompanyWizardViewModel(firstRun)) { Owner = owner };
        window.WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        return window.ShowDialog() == true ? window.Request : null;
    }
}
