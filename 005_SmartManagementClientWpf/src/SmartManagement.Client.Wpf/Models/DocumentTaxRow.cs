using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Wpf.Models;

public sealed class DocumentTaxRow : INotifyPropertyChanged
{
    /// <summary>
    /// A ProductId of Guid.Empty marks a tax on the whole document rather than on one product. New
    /// rows start with this value.
    /// </summary>
    public static readonly Guid WholeDocument = Guid.Empty;

    private int _lineNumber;
    private Guid? _taxTypeId;
    private Guid _productId = WholeDocument;
    private decimal? _rate;
    private decimal _baseAmount;
    private decimal _amount;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id { get; init; }

    public int LineNumber
    {
        get => _lineNumber;
        set => Set(ref _lineNumber, value);
    }

    public Guid? TaxTypeId
    {
        get => _taxTypeId;
        set => Set(ref _taxTypeId, value);
    }

    public Guid ProductId
    {
        get => _productId;
        set => Set(ref _productId, value);
    }

    public decimal? Rate
    {
        get => _rate;
        set => Set(ref _rate, value);
    }

    public decimal BaseAmount
    {
        get => _baseAmount;
        set => Set(ref _baseAmount, value);
    }

    public decimal Amount
    {
        get => _amount;
        set => Set(ref _amount, value);
    }

    public DocumentTaxLine ToDomain(string label)
    {
        // WholeDocument becomes a null product id in the domain line, missing ids become
        // Guid.Empty, and a missing rate becomes 0. BaseAmount and Amount are not passed on.
        return new DocumentTaxLine(Id ?? Guid.Empty, TaxTypeId ?? Guid.Empty, label, ProductId == WholeDocument ? null : ProductId, Rate ?? 0m);
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
