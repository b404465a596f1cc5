/*
 * Lists the given company items in a grid and preselects the item flagged current, or else the
 * first one. Open stores the selected item's company and New stores null. Both close the dialog
 * with a true result, so callers tell them apart only by Chosen.
 */
using System.Windows;
using SmartManagement.Application.Dto;
using SmartManagement.Client.Wpf.Models;

namespace SmartManagement.Client.Wpf.Views;

/// <summary>
/// Liste des dossiers de la base : <see cref="Chosen"/> est le dossier à ouvrir ; nul après
/// « Nouveau dossier… ».
/// </summary>
public partial class CompanyChoiceWindow : Window
{
    public CompanyChoiceWindow(IReadOnlyList<CompanyChoiceItem> items, string? message, bool canCreate)
    {
        InitializeComponent();
        CompaniesGrid.ItemsSource = items;
        CompaniesGrid.SelectedItem = items.FirstOrDefault(i => i.IsCurrent) ?? items.FirstOrDefault();
        if (message is not null)
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
        NewButton.Visibility = canCreate ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => CompaniesGrid.Focus();
    }

    public CompanyDto? Chosen { get; private set; }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected the click does nothing and the dialog stays open.
        if (CompaniesGrid.SelectedItem is not CompanyChoiceItem item)
            return;
        Chosen = item.Company;
        DialogResult = true;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Chosen = null;
        DialogResult = true;
    }
}
