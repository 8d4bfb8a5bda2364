/*
 * Converts the mail authorization code between plaintext in the settings and a Base64 ciphertext
 * bound to the current Windows user. Load decrypts ProtectedAuthorizationCode into
 * AuthorizationCode, PrepareForSave does the reverse before persisting, and both return modified
 * copies rather than changing the input. Bad Base64, decryption failure or a non-Windows platform
 * yields an empty code with CredentialUnavailable set. Plaintext byte buffers are zeroed once
 * used.
 */
using System.Security.Cryptography;
using System.Text;
using GachaOps.Core.Models;

namespace GachaOps.Core.Services;

/// <summary>
/// Protects the mail authorization code for the current Windows user. Stored codes that cannot be decrypted,
/// or any code on other platforms, load as empty and are marked unavailable.
/// </summary>
internal static class EmailCredentialProtection
{
    public static QqEmailNotificationSettings Load(QqEmailNotificationSettings settings)
    {
        // No stored ciphertext means there is no code to load and nothing unavailable.
        if (string.IsNullOrEmpty(settings.ProtectedAuthorizationCode)) return settings with { AuthorizationCode = string.Empty, CredentialUnavailable = false };
        try
        {
            if (OperatingSystem.IsWindows())
            {
                byte[] encrypted = Convert.FromBase64String(settings.ProtectedAuthorizationCode);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                // Only the byte buffer is zeroed; the returned string still holds the decoded
                // plaintext.
                try { return settings with { AuthorizationCode = Encoding.UTF8.GetString(decrypted), CredentialUnavailable = false }; }
                finally { CryptographicOperations.ZeroMemory(decrypted); }
            }
            // Throwing here sends non-Windows platforms through the same catch, so they load as
            // unavailable.
            throw new PlatformNotSupportedException();
        }
        catch (Exception error) when (error is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            // ProtectedAuthorizationCode is left in place, so a later PrepareForSave with a blank
            // code keeps it.
            return settings with { AuthorizationCode = string.Empty, CredentialUnavailable = true };
        }
    }

    public static QqEmailNotificationSettings PrepareForSave(QqEmailNotificationSettings settings)
    {
        // An unreadable stored code left blank keeps its ciphertext unchanged.
        if (settings.CredentialUnavailable && string.IsNullOrEmpty(settings.AuthorizationCode)) return settings;
        // A cleared code with a readable credential wipes the stored ciphertext and resets the
        // flag.
        if (string.IsNullOrEmpty(settings.AuthorizationCode)) return settings with { ProtectedAuthorizationCode = string.Empty, CredentialUnavailable = false };
        byte[] plain = Encoding.UTF8.GetBytes(settings.AuthorizationCode);
        try
        {
            if (OperatingSystem.IsWindows())
            {
                byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                return settings with { ProtectedAuthorizationCode = Convert.ToBase64String(encrypted), CredentialUnavailable = false };
            }
            throw new PlatformNotSupportedException();
        }
        catch (Exception error) when (error is CryptographicException or PlatformNotSupportedException)
        {
            // Any encryption or platform failure becomes an IOException, so the caller never
            // persists settings with an unprotected code.
            throw new IOException("邮件授权码加密失败，设置未保存");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
