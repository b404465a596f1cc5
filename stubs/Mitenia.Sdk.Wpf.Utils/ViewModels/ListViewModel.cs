// Remplace Mitenia.Sdk.Wpf.ViewModels.ListViewModel (paquet de l'éditeur, introuvable), écrit d'après son seul
// appelant, StockMovementsViewModel (005). Le paquet ne peut connaître les types du client : l'accès
// (ClientAccess) et le module de sécurité (SecurityModule) y sont reçus comme object et Enum.
using System.Collections.ObjectModel;

namespace Mitenia.Sdk.Wpf.ViewModels;

/// <summary>Base des listes : chargement par la classe dérivée, lignes affichées dans <see cref="Items"/>.</summary>
public abstract class ListViewModel
{
    protected ListViewModel(object access, Enum module)
    {
    }

    /// <summary>Lignes de la liste.</summary>
    public ObservableCollection<object> Items { get; } = [];

    /// <summary>(Re)charge la liste.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) => CoreLoadAsync(cancellationToken);

    protected abstract Task CoreLoadAsync(CancellationToken cancellationToken = default);

    /// <summary>Remplace les lignes par celles tirées de <paramref name="items"/>.</summary>
    protected void Collection<TDto, TRow>(IEnumerable<TDto> items, Func<TDto, TRow> toRow)
    {
        Items.Clear();
        foreach (var item in items)
            Items.Add(toRow(item)!);
    }

    /// <summary>Enregistre l'élément en cours ; rien à enregistrer par défaut.</summary>
    public virtual Task SaveCurrentAsync() => Task.CompletedTask;
}
