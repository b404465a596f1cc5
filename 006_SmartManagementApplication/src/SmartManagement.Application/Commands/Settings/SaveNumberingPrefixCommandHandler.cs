/*
 * Saves the document-number prefix for one numbering type. Types outside the editable set are
 * rejected first. If a policy already exists for the type, its prefix is changed; otherwise a new
 * policy is built for the current company. The saved policy is mapped into the returned setting
 * DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Enums;
using SmartManagement.Domain.Entities;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

public sealed class SaveNumberingPrefixCommandHandler : IHandler<SaveNumberingPrefixCommand, NumberingSettingDto>
{
    private readonly INumberingPolicyRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public SaveNumberingPrefixCommandHandler(INumberingPolicyRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<NumberingSettingDto> HandleAsync(SaveNumberingPrefixCommand command, CancellationToken cancellationToken = default)
    {
        // This check runs before any repository access, so a non-editable type fails without
        // reading or writing a policy.
        if (!NumberingTypeRules.Editable.Contains(command.Type))
        {
            throw new DomainException("This numbering cannot be edited.");
        }

        // The lookup is keyed only by type, not by company id; the company id comes into play only
        // when a new policy is constructed.
        var policy = await _repository.GetByDocumentTypeAsync(command.Type, cancellationToken);
        if (policy is null)
        {
            policy = new NumberingPolicy(_companyScope.CurrentCompanyId, command.Type, command.Prefix, 1);
        }
        else
        {
            policy.ChangePrefix(command.Prefix);
        }

        await _repository.SaveAsync(policy, cancellationToken);
        return NumberingSettingDto.From(command.Type, policy);
    }
}
