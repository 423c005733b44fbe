/*
 * Builds and checks offline license keys made of 16 bytes: a 6-byte id, a 2-byte expiry stamp and
 * 8 bytes of truncated HMAC-SHA256. The bytes are written in a 32-symbol alphabet grouped by fives
 * behind an ES- or EM- prefix. GenerateKey and Reconstruct pack and sign the payload. Bound keys
 * are signed over the payload prefixed with 'M', and their id comes from a hash of a normalized
 * machine code. Validate reverses this, checking the signature, then the machine binding, then the
 * expiry. Machine codes are 20 hashed symbols plus a 4-symbol HMAC check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Cles de licence hors-ligne : 6 octets d'identifiant (aleatoire, ou derive du code
    /// machine pour une cle liee "EM-"), 2 octets de date d'expiration (jours ou heures),
    /// puis 8 octets de signature HMAC, le tout en base 32 groupe par 5 caracteres.
    /// </summary>
    public static class LicenseCore
    {
        /// <summary>
        /// 32 symbols without I, L, O and U, each carrying 5 bits.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// The top bit of the 16-bit stamp selects hour mode. The low 15 bits count days from Epoch
        /// (up to 32767, about 89 years) or hours from HourEpoch (up to 32767, about 3.7 years).
        /// </summary>
        private const int HourFlag = 0x8000;
        private const int MaxDays = 0x7FFF;
        private const int MaxHours = 0x7FFF;

        /// <summary>
        /// HMAC key shared by key signatures and machine-code checks; changing it invalidates every
        /// existing key and machine code.
        /// </summary>
        private static readonly byte[] Secret = Encoding.UTF8.GetBytes("REPLACE_WITH_LICENSE_SECRET");
        private static readonly DateTime Epoch = new DateTime(2020, 1, 1);
        private static readonly DateTime HourEpoch = new DateTime(2026, 1, 1);

        /// <summary>
        /// Result of Validate. IsValid is true only after signature, binding and expiry all pass.
        /// Error explains a rejection, and Reason is set only for expiry.
        /// </summary>
        public sealed class LicenseInfo
        {
            public bool IsValid;
            public DateTime ExpiryDate;
            public bool Precise;
            public string Error = "";
            public bool BoundToMachine;
            public string KeyId = "";
            public string Reason = "";
        }

        public static string GenerateKey(DateTime expiryDate)
        {
            return GenerateKey(expiryDate, false);
        }

        public static string GenerateKey(DateTime expiryDateTime, bool hourPrecision)
        {
            return GenerateKey(expiryDateTime, hourPrecision, null);
        }

        public static string GenerateKey(DateTime expiryDateTime, bool hourPrecision, string machineCode)
        {
            // A null or empty machine code produces an unbound key with a random id; a non-empty
            // but invalid one throws.
            bool bound = !string.IsNullOrEmpty(machineCode);
            byte[] id = new byte[6];
            if (bound)
            {
                string normalized = NormalizeMachineCode(machineCode);
                if (normalized == null) throw new ArgumentException("Code machine invalide.");
                id = MachineIdBytes(normalized);
            }
            else
            {
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                    rng.GetBytes(id);
            }

            int stamp;
            if (hourPrecision)
            {
                // Rounded to the nearest hour and clamped to 0..32767; an expiry 36.4 hours after
                // HourEpoch gives 36, stamp 0x8024.
                long hours = (long)Math.Round((expiryDateTime - HourEpoch).TotalHours);
                if (hours < 0) hours = 0;
                if (hours > MaxHours) hours = MaxHours;
                stamp = HourFlag | (int)hours;
            }
            else
            {
                // Only the date counts and the fraction is truncated; dates before Epoch clamp to
                // day 0.
                int days = (int)(expiryDateTime.Date - Epoch).TotalDays;
                if (days < 0) days = 0;
                if (days > MaxDays) days = MaxDays;
                stamp = days;
            }

            byte[] payload = new byte[8];
            Array.Copy(id, 0, payload, 0, 6);
            // Stamp stored big-endian in payload bytes 6 and 7.
            payload[6] = (byte)((stamp >> 8) & 0xFF);
            payload[7] = (byte)(stamp & 0xFF);
            byte[] sig = bound ? SignBound(payload) : Sign(payload);
            // 16 bytes are 128 bits, which encode to 26 symbols shown as five groups of five plus
            // one.
            byte[] raw = new byte[16];
            Array.Copy(payload, 0, raw, 0, 8);
            Array.Copy(sig, 0, raw, 8, 8);
            return (bound ? "EM-" : "ES-") + InsertDashes(Base32Encode(raw));
        }

        /// <summary>Reconstitue une cle a partir de son identifiant et de son expiration.</summary>
        public static string Reconstruct(string keyIdHex, DateTime expiry, bool hourPrecision, bool bound)
        {
            byte[] id = new byte[6];
            for (int i = 0; i < 6; i++)
                id[i] = Convert.ToByte(keyIdHex.Substring(i * 2, 2), 16);

            int stamp;
            if (hourPrecision)
                stamp = HourFlag | (int)Math.Round((expiry - HourEpoch).TotalHours);
            else
                stamp = (int)(expiry.Date - Epoch).TotalDays;

            byte[] payload = new byte[8];
            Array.Copy(id, 0, payload, 0, 6);
            payload[6] = (byte)((stamp >> 8) & 0xFF);
            payload[7] = (byte)(stamp & 0xFF);
            byte[] sig = bound ? SignBound(payload) : Sign(payload);
            byte[] raw = new byte[16];
            Array.Copy(payload, 0, raw, 0, 8);
            Array.Copy(sig, 0, raw, 8, 8);
            return (bound ? "EM-" : "ES-") + InsertDashes(Base32Encode(raw));
        }

        public static LicenseInfo Validate(string key)
        {
            return Validate(key, null);
        }

        /// <summary>
        /// A null machine code is enough for unbound keys but always rejects EM- keys.
        /// </summary>
        public static LicenseInfo Validate(string key, string machineCode)
        {
            LicenseInfo info = new LicenseInfo();
            try
            {
                // The prefix is optional; a key without EM- is checked as unbound.
                string text = (key ?? "").Trim().ToUpperInvariant();
                bool bound = text.StartsWith("EM-");
                if (text.StartsWith("ES-") || bound) text = text.Substring(3);
                text = text.Replace("-", "").Replace(" ", "");

                // Symbols outside the alphabet are skipped rather than rejected. 26 valid symbols
                // give 130 bits, which is 16 bytes plus 2 ignored bits.
                byte[] raw = Base32Decode(text);
                if (raw.Length != 16) { info.Error = "Format de clé invalide."; return info; }

                byte[] payload = new byte[8];
                byte[] sig = new byte[8];
                Array.Copy(raw, 0, payload, 0, 8);
                Array.Copy(raw, 8, sig, 0, 8);
                // Bound keys must match SignBound, so swapping an EM- prefix for ES- breaks the
                // signature check.
                byte[] expected = bound ? SignBound(payload) : Sign(payload);
                if (!FixedTimeEquals(expected, sig)) { info.Error = "Clé invalide."; return info; }

                info.BoundToMachine = bound;
                info.KeyId = BitConverter.ToString(payload, 0, 6).Replace("-", "");
                if (bound)
                {
                    string normalized = NormalizeMachineCode(machineCode);
                    // The supplied machine code must pass its own check digits, and its hashed 6
                    // bytes must equal the key id.
                    if (normalized == null || !FixedTimeEquals(MachineIdBytes(normalized), Slice(payload, 6)))
                    {
                        info.Error = "Cette licence est liée à un autre ordinateur : elle ne peut pas être utilisée ici. Contactez BellaLix avec le code machine de ce PC.";
                        return info;
                    }
                }

                int stamp = (payload[6] << 8) | payload[7];
                bool precise = (stamp & HourFlag) != 0;
                DateTime expiry = precise ? HourEpoch.AddHours(stamp & MaxHours) : Epoch.AddDays(stamp);
                info.ExpiryDate = expiry;
                info.Precise = precise;

                // Hour keys expire at the exact instant. Day keys stay valid through the whole
                // expiry day, compared with the local clock.
                bool expired = precise ? expiry <= DateTime.Now : expiry.Date < DateTime.Now.Date;
                if (expired)
                {
                    string when = precise ? expiry.ToString("dd/MM/yyyy HH:mm") : expiry.ToString("dd/MM/yyyy");
                    info.Error = "Cette licence a expiré le " + when + ".";
                    info.Reason = "expired";
                    info.IsValid = false;
                }
                else info.IsValid = true;
            }
            catch
            {
                // Any exception while decoding, such as an odd character pattern, is reported as a
                // format error with IsValid left false.
                info.Error = "Format de clé invalide.";
            }
            return info;
        }

        /// <summary>
        /// Returns a copy of the first len bytes.
        /// </summary>
        private static byte[] Slice(byte[] data, int len)
        {
            byte[] part = new byte[len];
            Array.Copy(data, 0, part, 0, len);
            return part;
        }

        /// <summary>
        /// The 'M' prefix keeps bound and unbound signatures of the same payload distinct.
        /// </summary>
        private static byte[] SignBound(byte[] payload)
        {
            byte[] tagged = new byte[payload.Length + 1];
            tagged[0] = (byte)'M';
            Array.Copy(payload, 0, tagged, 1, payload.Length);
            return Sign(tagged);
        }

        /// <summary>
        /// Takes the first 20 symbols of a SHA-256 of the tagged seed and appends a 4-symbol check.
        /// The result is MC- followed by four groups of five and one of four.
        /// </summary>
        public static string MachineCodeFromSeed(string seed)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("ESM-SEED|" + seed));
                string body = Base32Encode(h).Substring(0, 20);
                return "MC-" + InsertDashes(body + MachineCheck(body));
            }
        }

        /// <summary>
        /// The check is 4 symbols, or 20 bits, of an HMAC under Secret, so a code cannot be formed
        /// without that key.
        /// </summary>
        private static string MachineCheck(string data)
        {
            byte[] h;
            using (HMACSHA256 hmac = new HMACSHA256(Secret))
                h = hmac.ComputeHash(Encoding.UTF8.GetBytes("MC|" + data));
            return Base32Encode(h).Substring(0, 4);
        }

        public static string NormalizeMachineCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string s = code.Trim().ToUpperInvariant();
            s = s.Replace("-", "").Replace(" ", "");
            // MC is stripped only when the code is 26 symbols long after removing dashes and
            // spaces; the returned form is the bare 24 symbols.
            if (s.Length == 26 && s.StartsWith("MC")) s = s.Substring(2);
            if (s.Length != 24) return null;
            foreach (char ch in s)
                if (Alphabet.IndexOf(ch) < 0) return null;
            if (MachineCheck(s.Substring(0, 20)) != s.Substring(20)) return null;
            return s;
        }

        public static bool IsValidMachineCode(string code)
        {
            return NormalizeMachineCode(code) != null;
        }

        /// <summary>
        /// The key id of a bound key: the first 6 bytes of SHA-256 over the tagged normalized code.
        /// </summary>
        private static byte[] MachineIdBytes(string normalized)
        {
            using (SHA256 sha = SHA256.Create())
                return Slice(sha.ComputeHash(Encoding.UTF8.GetBytes("ESM|" + normalized)), 6);
        }

        /// <summary>
        /// Keeps the first 8 of the 32 HMAC bytes.
        /// </summary>
        private static byte[] Sign(byte[] payload)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Secret))
            {
                byte[] full = hmac.ComputeHash(payload);
                byte[] sig = new byte[8];
                Array.Copy(full, 0, sig, 0, 8);
                return sig;
            }
        }

        /// <summary>
        /// ORs every byte difference so the loop runs the full length wherever the first mismatch
        /// lies.
        /// </summary>
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// Inserts a dash before every fifth character; 12 characters become ABCDE-FGHIJ-KL.
        /// </summary>
        private static string InsertDashes(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && i % 5 == 0) sb.Append('-');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Emits 5 bits at a time, most significant first, and pads the last partial group with
        /// zero bits. The byte 0xFF gives Z for 11111, then W for 11100.
        /// </summary>
        private static string Base32Encode(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            int bits = 0;
            int buffer = 0;
            for (int i = 0; i < data.Length; i++)
            {
                buffer = (buffer << 8) | data[i];
                bits += 8;
                for (; bits >= 5; bits -= 5)
                    sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
            }
            if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }

        /// <summary>
        /// Gathers 5 bits per symbol and emits a byte whenever 8 are available; trailing bits that
        /// do not complete a byte are dropped.
        /// </summary>
        private static byte[] Base32Decode(string s)
        {
            List<byte> bytes = new List<byte>();
            int bits = 0;
            int buffer = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int value = Alphabet.IndexOf(s[i]);
                if (value < 0) continue;
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                    bits -= 8;
                }
            }
            return bytes.ToArray();
        }
    }
}
