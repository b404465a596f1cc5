/*
 * Lists three price kinds; Ttc is 0 and is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum PriceType
{
    Ttc,
    WithoutTax,
    Margin
}
