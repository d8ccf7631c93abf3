/*
 * Encrypts text with DPAPI bound to the current user account and carries the ciphertext as Base64.
 */
using System.Text;
using System.Security.Cryptography;

namespace BrireZa.Core;

public static class Secrets
{
    public static string Protect(string value) => value.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    /// <summary>
    /// An empty input stays empty and is never decoded or decrypted.
    /// </summary>
    public static string Unprotect(string value) => value.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
}
