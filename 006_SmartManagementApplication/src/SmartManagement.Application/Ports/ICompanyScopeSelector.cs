/*
 * Port that switches the active company scope to a given id.
 */
namespace SmartManagement.Application.Ports;

public interface ICompanyScopeSelector
{
    void Select(Guid companyId);
}
