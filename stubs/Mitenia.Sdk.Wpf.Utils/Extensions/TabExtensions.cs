// Remplace l'extension d'onglets de Mitenia.Sdk.Wpf.Utils.Extensions (paquet de l'éditeur, introuvable), écrite d'après les appels de 005.
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Mitenia.Sdk.Wpf.Utils.Extensions;

public static class TabExtensions
{
    /// <summary>
    /// Sélectionne l'onglet de clé <paramref name="key"/> s'il est ouvert ; sinon ouvre
    /// <paramref name="view"/> dans un nouvel onglet, sélectionné.
    /// </summary>
    public static DynamicTabItem AddOrSelect(this ObservableCollection<DynamicTabItem> tabs, UserControl view,
        string title, string key, bool canClose, string? iconPath)
    {
        var tab = tabs.FirstOrDefault(t => t.TabKey == key);
        if (tab is null)
        {
            tab = new DynamicTabItem(tabs, view, title, key, canClose, iconPath);
            tabs.Add(tab);
        }
        tab.IsSelected = true;
        return tab;
    }
}
