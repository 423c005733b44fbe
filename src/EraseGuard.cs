/*
 * Stores and checks the erase password as a SHA-256 digest written as lowercase hexadecimal. A
 * password counts as configured only when a non-empty digest is stored, and verification fails
 * whenever none is.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Mot de passe protégeant les demandes d'effacement (empreinte SHA-256 stockée dans les réglages).
    /// </summary>
    public static class EraseGuard
    {
        public static string HashPassword(string pw)
        {
            using (var sha = SHA256.Create())
            {
                // A null password is hashed as the empty string. The digest is 32 bytes, giving 64
                // hex characters.
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(pw ?? ""));
                var sb = new StringBuilder(b.Length * 2);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        public static bool IsConfigured(AppSettings settings)
        {
            return settings != null && !string.IsNullOrEmpty(settings.ErasePasswordHash);
        }

        public static bool Verify(AppSettings settings, string attempt)
        {
            if (settings == null || string.IsNullOrEmpty(settings.ErasePasswordHash)) return false;
            string h = HashPassword(attempt);
            // The comparison ignores case, so a stored digest in uppercase hex still matches.
            return string.Equals(h, settings.ErasePasswordHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
