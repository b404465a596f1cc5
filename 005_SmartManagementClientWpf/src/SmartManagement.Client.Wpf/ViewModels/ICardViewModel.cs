using System.ComponentModel;

namespace SmartManagement.Client.Wpf.ViewModels;

/// <summary>
/// Contract the card pane expects from a card: lifecycle events the shell wires up
/// uniformly, whatever the concrete type.
/// </summary>
public interface ICardViewModel : INotifyPropertyChanged
{
    /// <summary>Tab header.</summary>
    string TabTitle { get; }

    /// <summary>Raised once the card has been saved.</summary>
    event EventHandler<Guid> Saved;

    /// <summary>The card asks to be closed.</summary>
    event EventHandler CloseRequested;

    /// <summary>Raised once the card's record has been deleted.</summary>
    event EventHandler Deleted;
}
