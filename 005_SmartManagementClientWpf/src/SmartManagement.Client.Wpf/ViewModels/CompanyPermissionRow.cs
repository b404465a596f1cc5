/*
 * Holds one company's access for a user as a bindable row, with one ModulePermissionRow per
 * SecurityModule value. Any module change re-raises RightsSummary, so the summary text stays
 * current. Load sets Allowed from whether access exists and gives each module its matching rights.
 */
using System.ComponentModel;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>Une société + permission effective pour l'utilisateur sélectionné.</summary>
public sealed class CompanyPermissionRow : INotifyPropertyChanged
{
    private bool _allowed;

    public CompanyPermissionRow(Guid id, string name)
    {
        Id = id;
        Name = name;
        // Modules is built by its initializer before this body runs, so every module row is
        // subscribed here.
        foreach (var m in Modules)
        {
            m.PropertyChanged += (_, _) =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RightsSummary)));
            };
        }
    }

    public Guid Id { get; }
    public string Name { get; }

    /// <summary>False = aucun accès (ligne absente du catalogue pour ce user).</summary>
    public bool Allowed
    {
        get => _allowed;
        set
        {
            if (_allowed == value) return;
            _allowed = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Allowed)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RightsSummary)));
        }
    }

    public IReadOnlyList<ModulePermissionRow> Modules { get; } = Enum.GetValues<SecurityModule>()
        .Select(m => new ModulePermissionRow(m)).ToArray();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The checks run in order: full, read-only, none, then custom. For example, three non-None
    /// modules out of five gives "Droits personnalisés · 3 / 5 modules".
    /// </summary>
    public string RightsSummary => Allowed
        ? Modules.All(m => m.Rights == ModulePermissionRow.FullAccess)
            ? "Tous les droits"
            : Modules.All(m => m.Rights == AccessRight.Read)
                ? "Lecture seule"
                : Modules.All(m => m.Rights == AccessRight.None)
                    ? "Aucun droit"
                    : $"Droits personnalisés · {Modules.Count(m => m.Rights != AccessRight.None)} / {Modules.Count} modules"
        : "Aucun accès";

    public void ApplyRights(AccessRight rights)
    {
        // Allowed is left unchanged, so a row that is not allowed still shows "Aucun accès".
        foreach (var module in Modules)
            module.Load(rights);
    }

    public void Load(CompanyAccess? access)
    {
        Allowed = access is not null;
        foreach (var module in Modules)
        {
            // A module with no matching entry, or a null access, falls back to None.
            module.Load(access?.Modules.FirstOrDefault(m => m.Module == module.Module)?.Rights ?? AccessRight.None);
        }

        // An empty property name tells bindings to refresh every property at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
