/*
 * Access rights per security module, stored as combinable bit flags.
 */
namespace SmartManagement.Application.Security;

/// <summary>
/// Each right is a distinct power of two, so Read | Modify gives 3.
/// </summary>
[Flags]
public enum AccessRight
{
    None = 0,
    Read = 1,
    Modify = 2,
    Validate = 4,
    Delete = 8,
}

public enum SecurityModule
{
    Products,
    Thirds,
    Documents,
    Payments,
    Stock,
    Parameters,
    Reports,
}
