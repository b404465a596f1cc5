/*
 * Builds a backup of the company currently in scope. The handler loads that company and asks the
 * archive port to export it as bytes, passing the signed-in account's user name (null when no
 * account is set). It then reads the archive's info back from those same bytes and names the file
 * from the company's code, name and local time. When no company is open, it throws a domain
 * exception.
 */
using SmartManagement.Application.Dto;
using SmartManagement.Application.Ports;
using SmartManagement.Application.Security;
using SmartManagement.Domain.Exceptions;

namespace SmartManagement.Application.Commands;

/// <summary>
/// Backs up the company folder currently open.
/// </summary>
public sealed record BackupCompanyCommand;

public sealed class BackupCompanyCommandHandler
    : IHandler<BackupCompanyCommand, CompanyBackupDto>
{
    private readonly ICompanyArchive _archive;
    private readonly ICompanyRepository _companies;
    private readonly ICompanyScopeProvider _companyScope;
    private readonly SecuritySession _session;

    public BackupCompanyCommandHandler(
        ICompanyArchive archive, ICompanyRepository companies,
        ICompanyScopeProvider companyScope, SecuritySession session)
    {
        _archive = archive;
        _companies = companies;
        _companyScope = companyScope;
        _session = session;
    }

    public async Task<CompanyBackupDto> HandleAsync(BackupCompanyCommand command, CancellationToken cancellationToken = default)
    {
        // No company for the current scope id means nothing is open, so it throws; the French
        // message asks the user to open the folder to back up.
        var company = await _companies.GetByIdAsync(_companyScope.CurrentCompanyId, cancellationToken)
            ?? throw new DomainException("Ouvrez le dossier à sauvegarder.");

        var bytes = await _archive.ExportAsync(company.Id, cancellationToken, _session.Account?.UserName);
        // The info is parsed from the exported bytes themselves, so it describes the archive
        // actually returned.
        var info = _archive.ReadInfo(bytes);

        // The file name is stamped with local time, not UTC.
        var now = DateTime.Now;
        var fileName = CompanyArchiveSupport.FileName(company.Code, company.Name, now);

        return new CompanyBackupDto(fileName, bytes, info);
    }
}
