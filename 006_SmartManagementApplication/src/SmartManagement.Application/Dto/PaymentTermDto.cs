using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Dto;

/// <summary>Forma de pago / plazo, para desplegables y gestión en la ficha del tercero.</summary>
public sealed record PaymentTermDto(Guid Id, Guid CompanyId, string Name, int Days)
{
    public static PaymentTermDto FromEntity(PaymentTerm term)
        => new(term.Id, term.CompanyId, term.Name, term.Days);
}
