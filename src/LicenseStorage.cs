using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Activation enregistrée sur ce PC (%ProgramData%\DiskClonerES\activation.dat, chiffrée par
    /// DPAPI machine) et sa validation : locale (brute), puis porte en ligne d'OnlineLicense.
    /// Raisons d'échec (écran de verrou) : missing, corrupt, machine, revoked, expired, puis
    /// celles de la porte en ligne (blocked, offline, reactivate).
    /// </summary>
    public static class LicenseStorage
    {
        /// <summary>TEST SEULEMENT : dossier de données à la place de %ProgramData%\DiskClonerES.</summary>
        internal static string DataDirOverride;

        public static string DataDir
        {
            get
            {
                if (!string.IsNullOrEmpty(DataDirOverride)) return DataDirOverride;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
            }
        }

        private static string ActivationPath { get { return Path.Combine(DataDir, "activation.dat"); } }

        public static byte[] Protect(byte[] data) { return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine); }

        public static byte[] Unprotect(byte[] data) { return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine); }

        public static string GetMachineCode() { return MachineIdentity.Code(); }

        /// <summary>L'activation est-elle rattachée à une clé (identifiant de clé connu) ?</summary>
        public static bool HasActivationIdentity(LicenseCore.LicenseInfo info)
        {
            return info != null && !string.IsNullOrEmpty(info.KeyId);
        }

        public static bool IsExpiredNow(DateTime expiry, bool precise)
        {
            DateTime now = DateTime.Now + OnlineLicense.TestSkew;
            return precise ? expiry <= now : expiry.Date < now.Date;
        }

        public static void SaveActivation(DateTime expiry, bool precise, string keyId, bool boundToMachine)
        {
            string text = "exp=" + expiry.Ticks + "\npre=" + (precise ? "1" : "0") + "\nkid=" + (keyId ?? "")
                + "\nbnd=" + (boundToMachine ? "1" : "0") + "\n";
            Directory.CreateDirectory(DataDir);
            File.WriteAllBytes(ActivationPath, Protect(Encoding.UTF8.GetBytes(text)));
        }

        public static void ClearActivation()
        {
            try { if (File.Exists(ActivationPath)) File.Delete(ActivationPath); }
            catch { }
        }

        /// <summary>Validation complète : activation locale, puis porte en ligne (blocage,
        /// jeton échu, délai hors ligne dépassé).</summary>
        public static LicenseCore.LicenseInfo LoadAndValidate()
        {
            LicenseCore.LicenseInfo info = LoadAndValidateRaw();
            OnlineLicense.ApplyGate(info, DateTime.Now);
            return info;
        }

        /// <summary>Meilleure licence disponible sur ce PC sans la porte en ligne : l'activation enregistrée.</summary>
        public static LicenseCore.LicenseInfo LoadBestLocal() { return LoadAndValidateRaw(); }

        /// <summary>Validation de l'activation enregistrée seule, sans la porte en ligne.</summary>
        public static LicenseCore.LicenseInfo LoadAndValidateRaw()
        {
            LicenseCore.LicenseInfo info = new LicenseCore.LicenseInfo();
            if (!File.Exists(ActivationPath))
            {
                info.Reason = "missing"; info.Error = "Aucune licence n'est activée sur cet ordinateur.";
                return info;
            }
            Dictionary<string, string> v = new Dictionary<string, string>();
            long ticks = 0;
            try
            {
                foreach (string line in Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(ActivationPath))).Split('\n'))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) v[line.Substring(0, i)] = line.Substring(i + 1).Trim();
                }
            }
            catch { v.Clear(); }
            if (!v.ContainsKey("kid") || !v.ContainsKey("exp") || !long.TryParse(v["exp"], out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            {
                info.Reason = "corrupt"; info.Error = "Le fichier de licence est illisible. Entrez à nouveau votre clé de licence.";
                return info;
            }
            info.ExpiryDate = new DateTime(ticks);
            info.Precise = v.ContainsKey("pre") && v["pre"] == "1";
            info.KeyId = v["kid"];
            info.BoundToMachine = v.ContainsKey("bnd") && v["bnd"] == "1";

            // Clé liée (EM-) : son identifiant dérive du code machine ; la clé reconstituée doit
            // passer la vérification de LicenseCore pour le code de ce PC.
            if (info.BoundToMachine && System.Text.RegularExpressions.Regex.IsMatch(info.KeyId, "^[0-9A-Fa-f]{12}$"))
            {
                LicenseCore.LicenseInfo k = LicenseCore.Validate(
                    LicenseCore.Reconstruct(info.KeyId, info.ExpiryDate, info.Precise, true), MachineIdentity.Code());
                if (!k.IsValid && k.Reason != "expired")
                {
                    info.Reason = "machine"; info.Error = k.Error;
                    return info;
                }
            }
            if (LicenseServer.IsRevoked(info.KeyId))
            {
                info.Reason = "revoked"; info.Error = "Cette licence a été révoquée par BellaLix. Contactez le service client.";
                return info;
            }
            if (IsExpiredNow(info.ExpiryDate, info.Precise))
            {
                info.Reason = "expired";
                info.Error = "Cette licence a expiré le " + info.ExpiryDate.ToString(info.Precise ? "dd/MM/yyyy HH:mm" : "dd/MM/yyyy") + ".";
                return info;
            }
            info.IsValid = true;
            return info;
        }
    }
}
