/*
 * Lists the payment kinds; CustomerPayment is 0 and is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum PaymentType
{
    CustomerPayment,
    CustomerAdvance,
    SupplierPayment,
    SupplierAdvance,
    CustomerRefund
}
