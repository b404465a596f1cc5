/*
 * Reads a company backup file and reports what a restore would do, without restoring anything. The
 * handler reads the archive's info and asks CompanyArchiveSupport.PlanAsync which existing company
 * would be replaced. It returns both in a preview DTO.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Messaging;
using SmartManagement.Application.Ports;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Queries;

public sealed record PreviewCompanyRestoreQuery(byte[] Content) : IQuery<CompanyRestorePreviewDto>;

public sealed class PreviewCompanyRestoreQueryHandler : IHandler<PreviewCompanyRestoreQuery, CompanyRestorePreviewDto>
{
    private readonly ICompanyArchive _archive;
    private readonly ICompanyRepository _companies;

    public PreviewCompanyRestoreQueryHandler(ICompanyArchive archive, ICompanyRepository companies)
    {
        _archive = archive;
        _companies = companies;
    }

    public async Task<CompanyRestorePreviewDto> HandleAsync(PreviewCompanyRestoreQuery query,
        CancellationToken cancellationToken = default)
    {
        // Null or zero-length content raises a DomainException before the archive is read.
        if (query.Content is not { Length: > 0 })
        {
            throw new DomainException("Choisissez le fichier du dossier à restaurer.");
        }

        var backup = _archive.ReadInfo(query.Content);
        var plan = await Commands.CompanyArchiveSupport.PlanAsync(backup, _companies, cancellationToken);
        // When the plan replaces no company, the replaced id, name and code are all null.
        return new CompanyRestorePreviewDto(backup, plan.Replaced?.Id, plan.Replaced?.Name, plan.Replaced?.Code);
    }
}
