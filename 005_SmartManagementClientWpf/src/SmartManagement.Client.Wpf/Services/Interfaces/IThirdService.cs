using SmartManagement.Application.Commands;
using SmartManagement.Application.Dto;
using SmartManagement.Domain.Enums;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Facade over the third-party use cases.</summary>
public interface IThirdService
{
    Task<ThirdDto> CreateAsync(CreateThirdCommand command, CancellationToken cancellationToken = default);

    /// <summary>Updates a third-party from the card.</summary>
    Task<ThirdDto> UpdateAsync(UpdateThirdCommand command, CancellationToken cancellationToken = default);

    /// <summary>Third-parties filtered by type, or all of them when the type is null.</summary>
    Task<IReadOnlyList<ThirdDto>> GetThirdsAsync(ThirdType? type, CancellationToken cancellationToken = default);

    /// <summary>Reference lists and company settings for the third-party card.</summary>
    Task<ThirdCardLookupsDto> GetLookupsAsync(ThirdType type, CancellationToken cancellationToken = default);

    /// <summary>Import from Excel. Per-row validation is reported in the result.</summary>
    Task<ThirdImportResultDto> ImportAsync(ImportThirdsCommand command, CancellationToken cancellationToken = default);

    /// <summary>Deletes a third-party permanently.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
