/*
 * Builds the parameter screen: a fixed list of sections shown grouped by family, plus the page of
 * the selected section on the right. Each section is created with a factory for its page, and a
 * section's page is built and loaded only when it is first read. Reading CurrentPage triggers
 * that, and the notification raised in SelectedSection's setter makes the view read it. Show lets
 * other screens jump to a section by its exact title.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;
using SmartManagement.Client.Wpf.Services.Notifications;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>
/// Affiche la page du paramétrage choisie.
/// </summary>
public sealed class ParametersViewModel : INotifyPropertyChanged
{
    private ParameterSection _selectedSection;

    public ParametersViewModel(IParametersService service, INotificationService notifications, ClientAccess access)
    {
        // The order here is the order of the left-hand list within each group. The first entry is
        // the section selected on opening.
        Sections =
        [
            Section("Tiers", "LegalStatus", "Statuts juridiques", "Formes juridiques des clients et fournisseurs (SARL, SA, auto-entrepreneur…)."),
            Section("Tiers", "ThirdFamily", "Familles de tiers", "Regroupements de clients et fournisseurs ; les tarifs par quantité des articles dépendent de la famille du client."),
            Section("Tiers", "Bank", "Banques", "Banques des comptes bancaires des tiers."),
            Section("Articles", "ProductFamily", "Familles d'articles", "Classement des articles du catalogue."),
            Section("Articles", "Unit", "Unités", "Unités de vente et d'achat (unité, kg, mètre, heure…)."),
            Section("Articles", "Packaging", "Conditionnements", "Conditionnements des articles (carton, palette…)."),
            new ParameterSection("Articles", "Entrepôts", () => new WarehouseListViewModel(service, notifications, access)),
            new ParameterSection("Ventes et achats", "Numérotation", () => new NumberingListViewModel(service, notifications, access)),
            new ParameterSection("Ventes et achats", "Conditions de règlement", () => new PaymentTermListViewModel(service, notifications, access)),
            new ParameterSection("Ventes et achats", "Modes de paiement", () => new PaymentMethodListViewModel(service, notifications, access)),
            new ParameterSection("Ventes et achats", CommissionsSection, () => new CommissionRateListViewModel(service, notifications, access)),
            new ParameterSection("Ventes et achats", "Promotions", () => new PromotionListViewModel(service, notifications, access)),
            Section("Ventes et achats", "ShippingMode", "Modes de livraison", "Modes de livraison proposés sur les pièces."),
            Section("Ventes et achats", "Project", "Projets", "Projets auxquels les pièces peuvent être rattachées."),
            Section("Fiscalité", "Vat", "TVA", "Taux de TVA des articles et des pièces. Modifier un taux ne change pas les pièces déjà saisies."),
            Section("Fiscalité", "OtherTax", "Autres taxes", "Taxes hors TVA ajoutées aux factures (droit de timbre…) ; le taux est proposé quand la taxe est choisie."),
            Section("Fiscalité", "OtherCharge", "Autres charges", "Charges facturées HT et soumises à TVA (transport, emballage…) ; sans taux, le montant est saisi sur la facture.")
        ];

        // This is the default view of Sections, grouped by Group, so items sharing a Group value
        // are listed under one header.
        SectionsView = CollectionViewSource.GetDefaultView(Sections);
        SectionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ParameterSection.Group)));

        // Setting the field rather than the property raises no notification and creates no page.
        // The first section's page is built and loaded when the view first reads CurrentPage.
        _selectedSection = Sections[0];

        // Builds a section backed by the generic reference-data list. The type string picks which
        // reference list that view model handles, and the title is used both for the list entry
        // and for the page.
        ParameterSection Section(string group, string type, string title, string subtitle) =>
            new(group, title, () => new ReferenceDataListViewModel(service, notifications, type, title, subtitle, access));
    }

    /// <summary>
    /// La section aux commissions des commerciaux — le titre est partagé avec
    /// l'onglet de la fiche commercial.
    /// </summary>
    public const string CommissionsSection = "Commissions des commerciaux";

    /// <summary>Affiche une page du paramétrage par son titre ; ignoré s'il n'est pas connu.</summary>
    public void Show(string title)
    {
        // The match is exact and case-sensitive, and the first section with that title wins. With
        // CommissionsSection, for example, this selects the commercial-commission page.
        var section = Sections.FirstOrDefault(s => s.Title == title);
        if (section is not null)
            SelectedSection = section;
    }

    public string Caption => "Dossier";
    public string Title => "Paramétrage";

    /// <summary>La liste de gauche : les pages du paramétrage.</summary>
    public IReadOnlyList<ParameterSection> Sections { get; }

    /// <summary>Les sections regroupées par « famille » (Tiers, Articles…).</summary>
    public ICollectionView SectionsView { get; }

    /// <summary>La section affichée.</summary>
    public ParameterSection SelectedSection
    {
        get => _selectedSection;
        set
        {
            // Null values and re-selecting the same section are ignored. This keeps a section
            // always selected and avoids re-notifying CurrentPage for nothing.
            if (value is not null && !ReferenceEquals(_selectedSection, value))
            {
                _selectedSection = value;
                OnPropertyChanged();
                // Raising CurrentPage makes the view read SelectedSection.Page, which creates and
                // loads a page on its first visit.
                OnPropertyChanged(nameof(CurrentPage));
            }
        }
    }

    /// <summary>La page affichée à droite de la liste.</summary>
    public IParameterPage CurrentPage => SelectedSection.Page;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;
}
