using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>
    /// Parametres du serveur de licences (registre machine) et liste locale des cles revoquees.
    /// </summary>
    public static class LicenseServer
    {
        private const string RegPath = @"SOFTWARE\DiskClonerES";

        private static string ReadReg(string name)
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(RegPath))
                {
                    object v = key == null ? null : key.GetValue(name);
                    return v == null ? "" : v.ToString().Trim();
                }
            }
            catch { return ""; }
        }

        /// <summary>URL du serveur, lue dans le registre HKLM ; vide si elle n'est pas en https.</summary>
        public static string ServerUrl
        {
            get
            {
                string s = ReadReg("ServerUrl").TrimEnd('/');
                if (!s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "";
                return s;
            }
        }

        private static string RevokedPath
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return System.IO.Path.Combine(common, "DiskClonerES", "revoked.dat");
            }
        }

        // Liste locale (DPAPI, machine) des cles revoquees, pour bloquer une cle meme hors-ligne.

        public static void MarkRevoked(string keyId)
        {
            try
            {
                if (string.IsNullOrEmpty(keyId) || IsRevoked(keyId)) return;
                string cur = ReadRevoked();
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(cur + keyId + ";"), null, DataProtectionScope.LocalMachine);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RevokedPath));
                File.WriteAllBytes(RevokedPath, data);
            }
            catch { }
        }

        public static bool IsRevoked(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return false;
            return ReadRevoked().IndexOf(keyId + ";", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ReadRevoked()
        {
            try
            {
                if (!File.Exists(RevokedPath)) return "";
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(RevokedPath), null, DataProtectionScope.LocalMachine));
            }
            catch { return ""; }
        }
    }
    /// <summary>Active la licence a partir de la cle saisie : cle signee verifiee localement,
    /// cle au format serveur ou mot de passe technicien, puis confirmation par le serveur.</summary>
    public static partial class LicenseActivator
    {
        public static bool TryActivate(string keyText, out string error) { return TryActivate(keyText, null, out error); }

        public static bool TryActivate(string keyText, LicenseContact contact, out string error) { return Activate(keyText, contact, 0, out error); }

        /// <summary>Mode explicite "cle de licence" : un mot de passe technicien n'est pas
        /// accepte ici (il faut le canal dedie).</summary>
        public static bool TryActivateKey(string keyText, LicenseContact contact, out string error) { return Activate(keyText, contact, 1, out error); }

        /// <summary>Mode explicite "acces technicien" : un mot de passe technicien attendu
        /// (pas une cle de licence), verification en ligne obligatoire.</summary>
        public static bool TryActivateTech(string passwordText, LicenseContact contact, out string error) { return Activate(passwordText, contact, 2, out error); }

        private static bool Activate(string keyText, LicenseContact contact, int mode, out string error)
        {
            error = "";
            string key = (keyText ?? "").Trim().ToUpperInvariant();
            if (key.Length == 0) { error = mode == 2 ? "Saisissez votre mot de passe technicien." : "Saisissez votre clé de licence."; return false; }

            bool serverStyle = OnlineLicense.IsServerKeyFormat(key);
            LicenseCore.LicenseInfo local = null;
            // Mot de passe technicien : ni cle serveur, ni "ES-"/"EM-", et pas une cle locale valide.
            bool techStyle = false;
            if (mode == 2)
            {
                if (serverStyle || key.StartsWith("ES-") || key.StartsWith("EM-")) { error = "Ceci est une clé de licence : saisissez-la dans le champ « Clé de licence »."; return false; }
                if (!System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Z0-9][A-Z0-9._-]{5,39}$")) { error = "Mot de passe technicien invalide (6 à 40 caractères : lettres, chiffres, points, tirets)."; return false; }
                techStyle = true;
            }
            else if (!serverStyle && !key.StartsWith("ES-") && !key.StartsWith("EM-")
                && System.Text.RegularExpressions.Regex.IsMatch(key, "^[A-Z0-9][A-Z0-9._-]{5,39}$"))
                techStyle = !LicenseCore.Validate(key, MachineIdentity.Code()).IsValid;

            if (mode == 1) { if (techStyle) { error = "Ce mot de passe est réservé aux techniciens : utilisez le bouton « Accès technicien »."; return false; } }

            // Cle signee : verification locale d'abord.
            if (!serverStyle && !techStyle)
            {
                local = LicenseCore.Validate(key, MachineIdentity.Code());
                if (!local.IsValid) { error = local.Error; return false; }
                if (LicenseStorage.IsExpiredNow(local.ExpiryDate, local.Precise)) { error = "Cette licence est expirée."; return false; }
                // Cle revoquee connue localement : refusee meme hors-ligne.
                if (LicenseServer.IsRevoked(local.KeyId)) { error = "Cette licence a été révoquée par BellaLix. Contactez le service client."; return false; }
            }
            else if (serverStyle && key.Length != 26) { error = "Format de clé invalide."; return false; }

            ServerReply reply = OnlineLicense.Call("activate", key, null, contact);
            if (reply.Token == null)
            {
                // Sous WinPE, sans reponse du serveur, une cle locale valide est acceptee
                // jusqu'a sa propre expiration.
                if (local != null && OnlineLicense.IsRealWinPE())
                {
                    LicenseStorage.SaveActivation(local.ExpiryDate, local.Precise, local.KeyId, local.BoundToMachine);
                    return true;
                }
                error = reply.Reached
                    ? "Le serveur de licences a renvoyé une réponse inattendue. Réessayez dans un instant."
                    : "Impossible de joindre le serveur de licences. Vérifiez la connexion Internet de cet ordinateur, puis réessayez.";
                return false;
            }
            OnlineToken t = reply.Token;
            if (!t.Ok)
            {
                // Refus du serveur : son message est affiche tel quel.
                error = t.Message.Length > 0 ? t.Message : "Cette licence est refusée par le serveur de licences.";
                return false;
            }
            DateTime exp; bool precise;
            if (!OnlineLicense.ParseExpiry(t, out exp, out precise)) { error = "Réponse du serveur illisible (date d'expiration)."; return false; }

            LicenseStorage.SaveActivation(exp, precise, t.KeyId, local != null && local.BoundToMachine);
            OnlineLicense.ApplyReply(reply, "activate");
            OnlineLicense.SaveContact(contact);
            StartupTrace.Log("Licence activee en ligne (expire " + (t.Expires.Length > 0 ? t.Expires : "jamais") + ")");
            OnlineLicense.RequestCheckSoon();
            return true;
        }

        /// <summary>Recherche une cle dans des fichiers a la racine de chaque lecteur
        /// (licence-es.txt / licence.txt / license.txt). Retourne true si une cle a ete appliquee.</summary>
        public static bool TryActivateFromDrives()
        {
            foreach (System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady) continue;
                    string[] names = new string[] { "licence-es.txt", "licence.txt", "license.txt" };
                    for (int n = 0; n < names.Length; n++)
                    {
                    string name = names[n];
                    string file = System.IO.Path.Combine(drive.RootDirectory.FullName, name);
                    if (!File.Exists(file)) continue;
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string key = line.Trim();
                        if (key.Length == 0 || key.StartsWith("#")) continue;
                        string error;
                        if (TryActivate(key, out error)) { StartupTrace.Log("Licence lue depuis " + file); return true; }
                        StartupTrace.Log("Licence de " + file + " refusee : " + error);
                        break;
                    }
                    }
                }
                catch (Exception ex) { StartupTrace.Log("Lecture licence " + drive.Name + " : " + ex.Message); }
            }
            return false;
        }

        /// <summary>Appele au demarrage : en arriere-plan, pour ne pas ralentir l'ouverture.</summary>
        public static void HeartbeatInBackground()
        {
            OnlineLicense.Start();
        }
    }
}
