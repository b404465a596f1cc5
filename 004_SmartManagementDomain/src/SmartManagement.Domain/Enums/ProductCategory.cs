/*
 * Has two categories; Standard is 0 and is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum ProductCategory
{
    Standard,
    Customized
}
