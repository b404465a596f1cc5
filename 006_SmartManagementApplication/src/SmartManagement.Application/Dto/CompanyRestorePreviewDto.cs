/*
 * Pairs backup details with the identity of any company being replaced.
 */
namespace SmartManagement.Application.Dto;

public sealed record CompanyRestorePreviewDto(
    CompanyBackupInfoDto Backup,
    Guid? ReplacedCompanyId,
    string? ReplacedCompanyName,
    string? ReplacedCompanyCode);
