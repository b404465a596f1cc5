/*
 * Port that turns a company into a byte array, reads backup info from one, and imports it into a
 * target.
 */
using SmartManagement.Application.Dto;

namespace SmartManagement.Application.Ports;

public interface ICompanyArchive
{
    Task<byte[]> ExportAsync(Guid companyId, CancellationToken cancellationToken = default, string? createdBy = null);
    CompanyBackupInfoDto ReadInfo(byte[] content);
    Task ImportAsync(byte[] content, CompanyArchiveTarget target, CancellationToken cancellationToken = default);
}
