/*
 * Builds a NumberingPolicy for the current company from the command's document type, prefix and
 * initial sequence, saves it and returns it as a DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Entities;

namespace SmartManagement.Application.Commands;

/// <summary>Defines the numbering policy of a document type — the ERP numbering parameter.</summary>
public sealed class CreateNumberingPolicyCommandHandler : IHandler<CreateNumberingPolicyCommand, NumberingPolicyDto>
{
    private readonly INumberingPolicyRepository _repository;
    private readonly ICompanyScopeProvider _companyScope;

    public CreateNumberingPolicyCommandHandler(INumberingPolicyRepository repository, ICompanyScopeProvider companyScope)
    {
        _repository = repository;
        _companyScope = companyScope;
    }

    public async Task<NumberingPolicyDto> HandleAsync(CreateNumberingPolicyCommand command, CancellationToken cancellationToken = default)
    {
        // The company id comes from the scope provider, not the command, so this handler only
        // defines policies for the scoped company.
        var policy = new NumberingPolicy(
            _companyScope.CurrentCompanyId,
            command.DocumentType,
            command.Prefix,
            command.InitialSequence);
        // The handler does no checks of its own on prefix or sequence; the values reach the
        // constructor unchanged, and saving happens only after construction succeeds.
        await _repository.SaveAsync(policy, cancellationToken);
        return NumberingPolicyDto.FromEntity(policy);
    }
}
