/*
 * Holds one module's rights as a flags value and exposes each flag as a bindable checkbox. The
 * four checkbox setters go through Set, which keeps Read on whenever another right is checked and
 * clears everything when Read is unchecked. Every change ends in Load, which raises a single
 * change event for the whole row.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Security;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>One module line of the permissions matrix: four rights as checkboxes.</summary>
public sealed class ModulePermissionRow : INotifyPropertyChanged
{
    public const AccessRight FullAccess = AccessRight.Read | AccessRight.Modify | AccessRight.Validate | AccessRight.Delete;

    public ModulePermissionRow(SecurityModule module) => Module = module;

    public SecurityModule Module { get; }

    /// <summary>
    /// Any module not listed here throws when its label is read.
    /// </summary>
    public string Label => Module switch
    {
        SecurityModule.Products => "Articles",
        SecurityModule.Thirds => "Tiers",
        SecurityModule.Documents => "Pièces",
        SecurityModule.Payments => "Règlements",
        SecurityModule.Stock => "Stock",
        SecurityModule.Parameters => "Paramètres",
        SecurityModule.Reports => "États",
        _ => throw new InvalidOperationException()
    };

    public AccessRight Rights { get; private set; }

    public bool Read
    {
        get => Rights.HasFlag(AccessRight.Read);
        set => Set(AccessRight.Read, value);
    }

    public bool Modify
    {
        get => Rights.HasFlag(AccessRight.Modify);
        set => Set(AccessRight.Modify, value);
    }

    public bool Validate
    {
        get => Rights.HasFlag(AccessRight.Validate);
        set => Set(AccessRight.Validate, value);
    }

    public bool Delete
    {
        get => Rights.HasFlag(AccessRight.Delete);
        set => Set(AccessRight.Delete, value);
    }

    public bool AllRights
    {
        // True only when exactly the four flags are set. Setting it false clears every right, Read
        // included.
        get => Rights == FullAccess;
        set => Load(value ? FullAccess : AccessRight.None);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Load(AccessRight rights)
    {
        Rights = rights;
        // An empty property name tells WPF that all properties changed, so every checkbox and
        // AllRights refresh together.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private void Set(AccessRight right, bool value)
    {
        // Starting from None, checking Modify gives Read|Modify. Unchecking Modify from
        // Read|Modify leaves Read.
        var rights = value ? Rights | right | AccessRight.Read : Rights & ~right;

        // Without Read there can be nothing else either.
        if (right == AccessRight.Read && !value) rights = AccessRight.None;
        Load(rights);
    }
}
