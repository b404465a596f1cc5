/*
 * Customer is 1, so the default value 0 matches no named member.
 */
namespace SmartManagement.Domain.Enums;

public enum ThirdType
{
    Customer = 1,
    Supplier,
    Other
}
