using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;
using SmartManagement.Client.Wpf.ViewModels;

namespace SmartManagement.Client.Wpf.Services.Navigation;

/// <summary>One record the user has opened, as remembered for the rail.</summary>
/// <remarks>
/// Only what the global search already exposes ever goes here: this file then holds
/// nothing outside the Global Search contract.
/// </remarks>
public sealed record RecentItem(
    GlobalSearchKind Kind,
    Guid Id,
    string Title,
    DateTime OpenedAt,
    ThirdType? ThirdType = null,
    DocumentType? DocumentType = null)
{
    /// <summary>The entry its record opens in.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string KindLabel => Kind switch
    {
        GlobalSearchKind.Product => "Article",
        GlobalSearchKind.Third => ThirdType == Domain.Enums.ThirdType.Supplier ? "Fournisseur" : "Client",
        _ => DocumentType is { } type ? DocumentTexts.TypeLabel(type) : "Pièce"
    };

    /// <summary>When the record was last opened, shown under its title.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string WhenLabel => OpenedAt.Date == DateTime.Today
        ? $"aujourd'hui {OpenedAt:HH:mm}"
        : OpenedAt.Date == DateTime.Today.AddDays(-1)
            ? $"hier {OpenedAt:HH:mm}"
            : OpenedAt.ToString("dd/MM/yyyy");
}
