using System.ComponentModel;

namespace SmartManagement.Client.Wpf.ViewModels.Parameters;

/// <summary>Shared contract for an editable parameter-list row.</summary>
public interface IEditableRow : INotifyPropertyChanged
{
    /// <summary>True while the line has edits that are not persisted yet.</summary>
    bool IsDirty { get; set; }

    /// <summary>True for a line that has never been persisted.</summary>
    bool IsNew { get; }
}
