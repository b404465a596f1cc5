namespace SmartManagement.Client.Wpf.ViewModels;

public sealed partial class ProductImportViewModel
{
    /// <summary>L'import peut partir : fichier vérifié, droit accordé, au moins un article à créer ou à mettre à jour.</summary>
    public bool CanImport => IsIdle && _canImport && _checked && CreateCount + UpdateCount > 0;
}
