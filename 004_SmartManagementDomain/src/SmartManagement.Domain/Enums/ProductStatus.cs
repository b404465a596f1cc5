/*
 * Has three statuses; Active is 0 and is the default value.
 */
namespace SmartManagement.Domain.Enums;

public enum ProductStatus
{
    Active,
    Published,
    Archived
}
