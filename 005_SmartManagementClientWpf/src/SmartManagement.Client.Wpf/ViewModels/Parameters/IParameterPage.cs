using System.ComponentModel;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Shared contract for the Paramètres sub-pages.
/// </summary>
public interface IParameterPage : INotifyPropertyChanged
{
    /// <summary>Header title (e.g. "Taux de TVA").</summary>
    string Title { get; }

    /// <summary>Header subtitle describing the page.</summary>
    string Subtitle { get; }

    /// <summary>True while the page has unsaved edits.</summary>
    bool HasChanges { get; }

    /// <summary>Command adding a new line.</summary>
    ICommand AddCommand { get; }

    /// <summary>Command saving the page's dirty edits.</summary>
    ICommand SaveCommand { get; }

    /// <summary>Command reloading the page's data from the store.</summary>
    ICommand RefreshCommand { get; }
}
