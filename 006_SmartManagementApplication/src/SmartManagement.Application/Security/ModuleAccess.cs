/*
 * Flags of rights granted to an account on one security module.
 */
namespace SmartManagement.Application.Security;

public sealed record ModuleAccess(SecurityModule Module, AccessRight Rights);
