/*
 * Has three levels; None is 0 and is the default value.
 */
namespace SmartManagement.Domain.ValueObjects;

public enum RateUsage
{
    None,
    Optional,
    Required
}
