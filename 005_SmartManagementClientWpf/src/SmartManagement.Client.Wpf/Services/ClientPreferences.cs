using Microsoft.Win32;

namespace SmartManagement.Client.Wpf.Services;

/// <summary>
/// Convenience preferences that belong to this user's profile rather than to
/// the shared <c>appsettings.json</c>: values familiar enough that the login
/// screen restoring them is convenience, not a second credential.
/// </summary>
public static class ClientPreferences
{
    private const string KeyPath = @"Software\SmartManagement\Client";
    private const string LastUserNameValue = "LastUserName";
    private const string LastCompanyIdValue = "LastCompanyId";

    /// <summary>
    /// The name typed at the previous sign-in, or <see langword="null"/> when
    /// none is held.
    /// </summary>
    public static string? LastUserName
    {
        get => Read(LastUserNameValue);
        set => Write(LastUserNameValue, value);
    }

    /// <summary>The company last used, or <see langword="null"/> when none is held.</summary>
    public static Guid? LastCompanyId
    {
        get => Guid.TryParse(Read(LastCompanyIdValue), out var id) ? id : null;
        set => Write(LastCompanyIdValue, value?.ToString());
    }

    /// <summary>
    /// Restoring the last value into a convenience field is not worth a crash,
    /// so a registry the process cannot reach reads as nothing saved rather than
    /// as an error surfaced before the window opens.
    /// </summary>
    private static string? Read(string name)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
            return key?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or System.IO.IOException)
        {
            return null;
        }
    }

    /// <summary>Saving the last value is not worth an error either; it is silently skipped when the registry cannot be reached.</summary>
    private static void Write(string name, string? value)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (string.IsNullOrWhiteSpace(value))
            {
                key.DeleteValue(name, throwOnMissingValue: false);
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException
                                       or System.IO.IOException)
        {
        }
    }
}
