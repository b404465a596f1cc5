/*
 * Grants an account module rights within one company.
 */
namespace SmartManagement.Application.Security;

public sealed record CompanyAccess(Guid CompanyId, IReadOnlyList<ModuleAccess> Modules);
