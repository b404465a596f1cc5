/*
 * Carries the current and new passwords for a password change.
 */
namespace SmartManagement.Application.Security;

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
