/*
 * Holds a single DatabaseBackupDto describing the safety backup of a restore.
 */
namespace SmartManagement.Application.Dto;

public sealed record DatabaseRestoreDto(DatabaseBackupDto SafetyBackup);
