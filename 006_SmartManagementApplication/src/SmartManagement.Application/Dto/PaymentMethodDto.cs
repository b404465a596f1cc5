/*
 * Copies a PaymentMethod's id, company, name and active flag one-to-one into an immutable record
 * through FromEntity.
 */
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

public sealed record PaymentMethodDto(Guid Id, Guid CompanyId, string Name, bool IsActive)
{
    public static PaymentMethodDto FromEntity(PaymentMethod method) => new(
        method.Id, method.CompanyId, method.Name, method.IsActive);
}
