using System.ComponentModel;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Une entrée de la liste de gauche. La page n'est créée qu'au premier affichage,
/// pour que l'écran s'ouvre aussitôt et qu'aucune liste ne soit chargée inutilement.
/// </summary>
public sealed class ParameterSection : INotifyPropertyChanged
{
    private readonly Func<IParameterPage> _createPage;
    private IParameterPage? _page;

    public ParameterSection(string group, string title, Func<IParameterPage> createPage)
    {
        _createPage = createPage;
        Group = group;
        Title = title;
    }

    public string Group { get; }
    public string Title { get; }

    /// <summary>La page ; créée et chargée au premier appel.</summary>
    public IParameterPage Page
    {
        get
        {
            if (_page is null)
            {
                _page = _createPage();
                // La coche de la liste suit l'enregistrement.
                _page.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(IParameterPage.HasChanges))
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasChanges)));
                };
                _page.RefreshCommand.Execute(null);
            }
            return _page;
        }
    }

    /// <summary>Vrai s'il y a des lignes non enregistrées.</summary>
    public bool HasChanges => _page?.HasChanges ?? false;

    public event PropertyChangedEventHandler? PropertyChanged;
}
