using System.ComponentModel;

using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Models;

/// <summary>
/// Pièce du tiers sélectionné, affichée dans le tableau de rapprochement
/// du chèque. La sélection et le montant saisi alimentent l'appel à
/// <c>ValidateCheckPayment</c>.
/// </summary>
public sealed class PaymentInvoiceRow : INotifyPropertyChanged
{
    /// <summary>
    /// Selection and amount are independent. Selecting a row leaves its amount unchanged, and an
    /// amount stays on a row that is unselected.
    /// </summary>
    private bool _isSelected;
    private decimal _allocatedAmount;

    /// <summary>
    /// Construit la ligne à partir d'un article à encaisser.
    /// </summary>
    public PaymentInvoiceRow(OpenItemDto item)
    {
        Item = item;
    }

    /// <summary>
    /// Article du grand livre auquel se rapporte la ligne.
    /// </summary>
    public OpenItemDto Item { get; }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Indique si le chèque est utilisé pour solder cet article.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// Montant que le chèque apure sur cet article.
    /// </summary>
    public decimal AllocatedAmount
    {
        get => _allocatedAmount;
        set
        {
            // Decimal equality ignores scale, so changing 10 to 10.00 counts as no change and
            // raises no notification.
            if (_allocatedAmount == value)
            {
                return;
            }
            _allocatedAmount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllocatedAmount)));
        }
    }
}
