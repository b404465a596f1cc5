using SmartManagement.Application.Dto;

namespace SmartManagement.Client.Wpf.Services.Interfaces;

/// <summary>Backup and restore of the current company as one file.</summary>
public interface ICompanyArchiveService
{
    Task<CompanyBackupDto> BackupCompanyAsync(CancellationToken cancellationToken = default);

    Task<CompanyRestorePreviewDto> PreviewRestoreAsync(byte[] content, CancellationToken cancellationToken = default);

    Task<CompanyRestoreDto> RestoreCompanyAsync(byte[] content, CancellationToken cancellationToken = default);
}
