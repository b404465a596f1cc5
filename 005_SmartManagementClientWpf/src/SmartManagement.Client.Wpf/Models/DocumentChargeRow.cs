using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Wpf.Models;

public sealed partial class DocumentChargeRow : INotifyPropertyChanged
{
    private int _lineNumber;
    private Guid? _chargeTypeId;
    private decimal? _rate;
    private decimal? _amount;
    private Guid? _vatId;
    private decimal _vatRate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id { get; init; }

    public int LineNumber
    {
        get => _lineNumber;
        set => Set(ref _lineNumber, value);
    }

    public Guid? ChargeTypeId
    {
        get => _chargeTypeId;
        set => Set(ref _chargeTypeId, value);
    }

    public decimal? Rate
    {
        get => _rate;
        set
        {
            if (!Set(ref _rate, value)) return;
            // Fires only after Rate really changed, because the early return above skips equal
            // values.
            OnPropertyChanged(nameof(IsAmountComputed));
        }
    }

    public decimal? Amount
    {
        get => _amount;
        set
        {
            // VatAmount is recomputed from a domain line that uses Amount, so its notification
            // follows every real Amount change. VatRate below does the same.
            if (!Set(ref _amount, value)) return;
            OnPropertyChanged(nameof(VatAmount));
        }
    }

    public Guid? VatId
    {
        get => _vatId;
        set => Set(ref _vatId, value);
    }

    public decimal VatRate
    {
        get => _vatRate;
        set
        {
            if (!Set(ref _vatRate, value)) return;
            OnPropertyChanged(nameof(VatAmount));
        }
    }

    public decimal VatAmount => ToDomain(string.Empty).VatAmount;

    public DocumentChargeLine ToDomain(string label)
    {
        // A missing Id or ChargeTypeId becomes Guid.Empty and a missing Amount becomes 0. Rate and
        // VatId stay nullable in the domain line.
        return new DocumentChargeLine(Id ?? Guid.Empty, ChargeTypeId ?? Guid.Empty, label, Rate, Amount ?? 0m, VatId, VatRate);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
