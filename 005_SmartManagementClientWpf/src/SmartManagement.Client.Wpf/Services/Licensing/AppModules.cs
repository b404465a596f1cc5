namespace SmartManagement.Client.Wpf.Services.Licensing;

/// <summary>The application's licensable module identifiers (the ones referenced by the home cards).</summary>
public static class AppModules
{
    public const string Sales = "SALES_MODULE";
    public const string Purchases = "PURCHASE_MODULE";
    public const string Stock = "STOCK_MODULE";
    public const string CashDesk = "CASH_MODULE";
}
