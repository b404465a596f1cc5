/*
 * Lists the address kinds, with explicit values; HeadOffice is the default, at 0.
 */
namespace SmartManagement.Domain.Enums;

public enum AddressType
{
    HeadOffice = 0,
    Billing = 1,
    Shipping = 2,
    Other = 3
}
