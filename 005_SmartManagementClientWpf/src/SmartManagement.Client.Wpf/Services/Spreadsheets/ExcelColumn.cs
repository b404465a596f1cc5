namespace SmartManagement.Client.Wpf.Services.Spreadsheets;

/// <summary>Colonne d'un export Excel : en-tête, format des cellules et largeur (en caractères).</summary>
public sealed record ExcelColumn(string Header, ExcelFormat Format, double Width);
