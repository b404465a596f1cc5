/*
 * Reports a restored company, whether it replaced another, and any safety-copy path.
 */
namespace SmartManagement.Application.Dto;

public sealed record CompanyRestoreDto(
    Guid Id,
    string Name,
    string Code,
    bool Replaced,
    string? SafetyCopyPath);
