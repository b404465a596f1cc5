using System.ComponentModel;
using System.Globalization;
using SmartManagement.Application.Dto;
using SmartManagement.Application.Queries;
using SmartManagement.Client.Wpf.Models;
using SmartManagement.Client.Wpf.Services.Accounting;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Wpf.ViewModels.Accounting;

/// <summary>
/// Relevé des déductions de TVA d'une période de déclaration (mois ou trimestre), calculé d'après les règlements
/// des factures fournisseurs, puis exporté en XML (ou en ZIP) pour SIMPL-TVA.
/// </summary>
public sealed class VatDeductionsViewModel : INotifyPropertyChanged
{
    private readonly IAccountingService _accounting;
    private int _regime = 1;
    private VatDeductionStatementDto? _statement;

    public VatDeductionsViewModel(IAccountingService accounting)
    {
        _accounting = accounting;
        // La déclaration porte sur le mois écoulé.
        var previous = DateTime.Today.AddMonths(-1);
        Year = previous.Year;
        Period = previous.Month;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<OptionItem<int>> Regimes { get; } = [new(1, "Mensuel"), new(2, "Trimestriel")];

    /// <summary>1 = mensuel, 2 = trimestriel ; changer de régime ramène la période au premier mois ou trimestre.</summary>
    public int Regime
    {
        get => _regime;
        set
        {
            if (_regime == value) return;
            _regime = value;
            Period = 1;
            Changed(nameof(Regime));
            Changed(nameof(Periods));
            Changed(nameof(Period));
        }
    }

    /// <summary>Mois (1 à 12) ou trimestre (1 à 4) de la déclaration.</summary>
    public IReadOnlyList<OptionItem<int>> Periods => Regime == 1
        ? [.. Enumerable.Range(1, 12).Select(m => new OptionItem<int>(m, CultureInfo.GetCultureInfo("fr-FR").DateTimeFormat.GetMonthName(m)))]
        : [.. Enumerable.Range(1, 4).Select(q => new OptionItem<int>(q, $"{q}{(q == 1 ? "er" : "e")} trimestre"))];

    public int Year { get; set; }

    public int Period { get; set; }

    /// <summary>Prorata de déduction, en pourcentage.</summary>
    public decimal Prorata { get; set; } = 100m;

    /// <summary>Dernier relevé calculé : lignes, totaux et avertissements.</summary>
    public VatDeductionStatementDto? Statement
    {
        get => _statement;
        private set
        {
            _statement = value;
            Changed(nameof(Statement));
            Changed(nameof(DefaultFileName));
        }
    }

    public string DefaultFileName =>
        $"ReleveDeductions-{Statement?.Year ?? Year}-{(Statement?.Regime ?? Regime) switch { 1 => "M", _ => "T" }}{Statement?.Period ?? Period:00}.zip";

    public async Task ComputeAsync() =>
        Statement = await _accounting.GetVatDeductionsAsync(new GetVatDeductionsQuery(Year, Period, Regime, Prorata));

    /// <summary>Écrit le relevé calculé : en XML, ou en ZIP contenant le XML selon l'extension.</summary>
    public void Export(string path) =>
        VatDeductionXml.Save(Statement ?? throw new InvalidOperationException("Calculez d'abord le relevé."), path);

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
