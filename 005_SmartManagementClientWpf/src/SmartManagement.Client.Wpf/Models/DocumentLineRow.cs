/*
 * A change-notifying row for one document line that feeds amounts and stock warnings to the view
 * and converts to a CommercialDocumentLine. Typed edits to UnitPrice or DiscountRate mark the
 * value as manual. SetListPrice and SetAutoDiscount write the same fields without touching those
 * flags, so automatic values stay distinguishable from typed ones. Every change that affects money
 * raises the three computed amount properties through OnAmountChanged. Quantity changes also
 * refresh the stock warning and its tooltip.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Client.Wpf.Models;

public sealed class DocumentLineRow : INotifyPropertyChanged
{
    private int _lineNumber;
    private string? _reference;
    private string _designation = string.Empty;
    private decimal? _quantity;
    private decimal? _unitPrice;
    private decimal? _discountRate;
    private Guid? _vatId;
    private decimal _vatRate;
    private bool _isPriceManual;
    private bool _isDiscountManual;
    private string? _discountSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid? Id { get; init; }
    public Guid ProductId { get; init; }
    public DocumentProductDto? Product { get; set; }
    public Guid? UnitId { get; init; }
    public string? UnitLabel { get; init; }
    public bool ChecksStock { get; init; }

    public int LineNumber
    {
        get => _lineNumber;
        set => Set(ref _lineNumber, value);
    }

    public string? Reference
    {
        get => _reference;
        set => Set(ref _reference, value);
    }

    public string Designation
    {
        get => _designation;
        // Null is stored as an empty string, so Designation never returns null.
        set => Set(ref _designation, value ?? string.Empty);
    }

    public decimal? Quantity
    {
        get => _quantity;
        set
        {
            if (!Set(ref _quantity, value)) return;
            OnAmountChanged();
            OnPropertyChanged(nameof(IsStockInsufficient));
            OnPropertyChanged(nameof(StockToolTip));
        }
    }

    public decimal? UnitPrice
    {
        get => _unitPrice;
        set
        {
            if (!Set(ref _unitPrice, value)) return;
            // Reached only on a real change, so retyping the same price leaves IsPriceManual as it
            // was.
            IsPriceManual = true;
            OnAmountChanged();
        }
    }

    public decimal? DiscountRate
    {
        get => _discountRate;
        set
        {
            if (!Set(ref _discountRate, value)) return;
            IsDiscountManual = true;
            // A typed discount clears DiscountSource, so only automatically applied rates carry a
            // source.
            DiscountSource = null;
            OnAmountChanged();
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
            OnAmountChanged();
        }
    }

    public bool IsPriceManual
    {
        get => _isPriceManual;
        set => Set(ref _isPriceManual, value);
    }

    public bool IsDiscountManual
    {
        get => _isDiscountManual;
        set => Set(ref _isDiscountManual, value);
    }

    public string? DiscountSource
    {
        get => _discountSource;
        private set => Set(ref _discountSource, value);
    }

    public decimal WithoutTaxAmount => ToDomain().WithoutTaxAmount;
    /// <summary>
    /// A null price counts as 0. For example, a price of 100 with VatRate 20 gives 100 × 1.20 =
    /// 120.00, rounded to two places.
    /// </summary>
    public decimal UnitPriceWithTax => Math.Round((UnitPrice ?? 0m) * (1m + VatRate / 100m), 2);
    /// <summary>
    /// Applies the rate to the domain net amount and rounds that result. It is not built from
    /// UnitPriceWithTax.
    /// </summary>
    public decimal AmountWithTax => Math.Round(WithoutTaxAmount * (1m + VatRate / 100m), 2);
    public string StockLabel => Product is { HasStockManagement: true } item ? item.Stock.ToString("0.##") : "—";
    /// <summary>
    /// True only when the line checks stock, the product manages stock and the quantity exceeds it.
    /// With stock 5, a quantity of 6 is flagged but 5 is not, and a null quantity counts as 0.
    /// </summary>
    public bool IsStockInsufficient => ChecksStock && Product is { HasStockManagement: true } item && (Quantity ?? 0m) > item.Stock;
    public string? StockToolTip => IsStockInsufficient ? $"Stock insuffisant : {StockLabel} disponible(s)" : null;

    public void SetListPrice(decimal price)
    {
        // Passes the UnitPrice name explicitly, because CallerMemberName would otherwise give
        // SetListPrice. Bypassing the setter leaves IsPriceManual unchanged.
        if (!Set(ref _unitPrice, price, nameof(UnitPrice))) return;
        OnAmountChanged();
    }

    public void SetAutoDiscount(LineDiscount discount)
    {
        // The source is stored before the rate check, so it updates even when the rate is
        // unchanged and the method returns early.
        DiscountSource = discount.Source;
        // A zero or negative rate is stored as null, meaning no discount. IsDiscountManual is left
        // untouched.
        if (!Set(ref _discountRate, discount.Rate > 0m ? discount.Rate : null, nameof(DiscountRate))) return;
        OnAmountChanged();
    }

    public CommercialDocumentLine ToDomain()
    {
        // Null quantity, price and discount become 0, and a missing Id becomes Guid.Empty.
        // WithoutTaxAmount rebuilds this domain line on every read.
        return new CommercialDocumentLine(Id ?? Guid.Empty, ProductId, Reference, Designation, Quantity ?? 0m, UnitId, UnitPrice ?? 0m, DiscountRate ?? 0m, VatId, VatRate);
    }

    private void OnAmountChanged()
    {
        OnPropertyChanged(nameof(WithoutTaxAmount));
        OnPropertyChanged(nameof(UnitPriceWithTax));
        OnPropertyChanged(nameof(AmountWithTax));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        if (propertyName == nameof(VatRate)) OnAmountChanged();
        return true;
    }

    private void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
