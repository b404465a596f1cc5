using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Domain.Enums;

/// <summary>
/// Inherent behaviour of each numbering series: the prefix it takes by default
/// and whether a prefix can be edited by the user.
/// </summary>
public static class NumberingTypeRules
{
    /// <summary>The default prefix of the series.</summary>
    public static string DefaultPrefix(this NumberingType type)
    {
        foreach (var documentType in Enum.GetValues<DocumentType>())
        {
            if (documentType.NumberingType() == type)
            {
                return documentType.DefaultPrefix();
            }
        }

        return type switch
        {
            NumberingType.Customer => "CLI",
            NumberingType.Supplier => "FRS",
            NumberingType.Product => "ART",
            NumberingType.CustomerPayment => "REG",
            NumberingType.SupplierPayment => "REGF",
            _ => throw new DomainException($"Numbering type '{type}' has no default prefix.")
        };
    }

    /// <summary>
    /// The numbering types a user can rename the prefix of, in display order.
    /// </summary>
    public static IReadOnlyList<NumberingType> Editable { get; } =
    [
        NumberingType.Customer,
        NumberingType.Supplier,
        NumberingType.Product,
        NumberingType.Quotation,
        NumberingType.CustomerOrder,
        NumberingType.GoodDelivery,
        NumberingType.CustomerInvoice,
        NumberingType.CustomerCreditNote,
        NumberingType.SupplierOrder,
        NumberingType.GoodReceipt,
        NumberingType.SupplierInvoice,
        NumberingType.SupplierCreditNote,
        NumberingType.CustomerPayment,
        NumberingType.SupplierPayment
    ];
}
