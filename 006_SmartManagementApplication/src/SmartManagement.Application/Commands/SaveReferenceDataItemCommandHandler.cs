/*
 * Validates and normalises a request to create or update one reference-data item, then hands it to
 * the repository as a DTO and returns what the repository gives back. Checks run in a fixed order:
 * known type, non-blank code, rate rules, code uniqueness, then, for updates, that the stored item
 * exists with the same type.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;
using SmartManagement.Domain.ValueObjects;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Creates or updates a reference-data item — the list kinds kept as a single coded table.
/// The list's type is immutable on update: an update whose type differs from the stored item's
/// is refused as if the item did not exist.
/// </summary>
public sealed class SaveReferenceDataItemCommandHandler : IHandler<SaveReferenceDataItemCommand, ReferenceDataItemDto>
{
    private readonly IReferenceDataRepository _repository;

    public SaveReferenceDataItemCommandHandler(IReferenceDataRepository repository)
        => _repository = repository;

    public async Task<ReferenceDataItemDto> HandleAsync(SaveReferenceDataItemCommand command, CancellationToken cancellationToken = default)
    {
        if (!ReferenceDataTypes.IsKnown(command.Type))
            throw new DomainException($"The list '{command.Type}' cannot be edited.");
        if (string.IsNullOrWhiteSpace(command.Code))
            throw new DomainException("A code is required.");

        var usage = ReferenceDataTypes.RateUsageOf(command.Type);
        // The rate is kept only for types whose usage is not None, so for those types a supplied
        // rate is dropped without complaint rather than rejected.
        var rate = usage != RateUsage.None ? command.Rate : null;
        if (usage == RateUsage.Required && rate is null)
            throw new DomainException("A rate is required.");
        // A null rate does not match this pattern, so an optional rate may be left out; for
        // example, 100 is accepted while 100.5 or -1 is refused.
        if (rate is < 0m or > 100m)
            throw new DomainException("A rate must be between 0 and 100 %.");

        // The code is trimmed and upper-cased before the uniqueness check, so " abc " and "ABC"
        // count as the same code.
        var code = command.Code.Trim().ToUpperInvariant();
        if (await _repository.CodeExistsAsync(command.Type, code, command.Id, cancellationToken))
            throw new DomainException($"The code '{code}' is already used.");

        if (command.Id is { } id)
        {
            var existing = await _repository.GetByIdAsync(id, cancellationToken);
            if (existing is null || existing.Type != command.Type)
                throw new DomainException("The item does not exist.");
        }

        // A blank or whitespace-only label is stored as null, and a new item is sent with
        // Guid.Empty as its id.
        var label = string.IsNullOrWhiteSpace(command.Label) ? null : command.Label.Trim();
        return await _repository.SaveAsync(
            new ReferenceDataItemDto(command.Id ?? Guid.Empty, command.Type, code, label, rate),
            cancellationToken);
    }
}
