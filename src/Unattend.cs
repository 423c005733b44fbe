/*
 * Builds a Windows answer file (unattend.xml) from user settings and writes it into an offline
 * Windows installation. Write first runs Validate, which returns an empty string or the first
 * French error message. ArchOf then picks the processor architecture from the target's folders,
 * Build assembles the XML text, and the file is saved under Windows\Panther\Unattend after any
 * existing one is backed up. KeyboardLayouts and TimeZones supply the choices and labels for the
 * settings, and UnattendSettings carries the values with their defaults.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DiskCloner
{
    public sealed partial class UnattendSettings
    {
        /// <summary>
        /// A lone * is passed through as the computer name; Validate accepts it as the
        /// automatic-name choice.
        /// </summary>
        public string ComputerName = "*";
        public string Language = "fr-CA";
        /// <summary>
        /// Empty means Build takes the input locale from Language.
        /// </summary>
        public string KeyboardLayout = "";
        public string TimeZone = "Eastern Standard Time";
        public string Organization = "";
        public string AccountName = "";
        /// <summary>
        /// Written into the file as plain text when it is not empty.
        /// </summary>
        public string AccountPassword = "";
        /// <summary>
        /// Hides the OOBE pages; the machine and user OOBE skip flags are added only when an
        /// account is also set.
        /// </summary>
        public bool SkipOobe = true;
    }

    public static class KeyboardLayouts
    {
        public const string Auto = "";

        /// <summary>Langues proposées pour l'interface et la locale (forme fr-CA).</summary>
        public static readonly string[] LocaleIds = new string[] { "fr-CA", "fr-FR", "fr-BE", "fr-CH", "en-CA", "en-US", "en-GB" };

        /// <summary>
        /// Trims the value and returns the label of the matching entry. An unknown non-empty value
        /// comes back unchanged, and null or blank matches the first entry, whose value is empty.
        /// Example: " 0409:00000409 " gives "Anglais (États-Unis)".
        /// </summary>
        public static string LabelFor(string value)
        {
            string v = (value ?? "").Trim();
            foreach (Entry e in All)
            {
                if (e.Value == v)
                    return e.Label;
            }
            if (v.Length != 0)
                return v;
            return All[0].Label;
        }

        /// <summary>
        /// Values use the LCID:KLID form that Validate checks; the empty value of the first entry
        /// means the layout follows the language.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            new Entry { Label = "(déduite de la langue)", Value = "" },
            new Entry { Label = "Canadien multilingue standard", Value = "1009:00011009" },
            new Entry { Label = "Français (Canada)", Value = "0c0c:00000c0c" },
            new Entry { Label = "Anglais (Canada)", Value = "1009:00001009" },
            new Entry { Label = "Anglais (États-Unis)", Value = "0409:00000409" },
            new Entry { Label = "Français (France)", Value = "040c:0000040c" }
        };

        public sealed class Entry
        {
            public string Label { get; set; }
            public string Value { get; set; }

            public Entry()
            {
                Label = "";
                Value = "";
            }
        }
    }

    /// <summary>Fuseaux horaires Windows connus de cet ordinateur (identifiants du registre).</summary>
    public static class TimeZones
    {
        /// <summary>
        /// Builds a new array of the time zone IDs known to this machine on every read.
        /// </summary>
        public static string[] All
        {
            get
            {
                var ids = new System.Collections.Generic.List<string>();
                foreach (TimeZoneInfo z in TimeZoneInfo.GetSystemTimeZones()) ids.Add(z.Id);
                return ids.ToArray();
            }
        }
    }

    public static class UnattendBuilder
    {
        private const string SchemaNs = "urn:schemas-microsoft-com:unattend";

        /// <summary>
        /// Checks the rules in a fixed order and returns the message of the first one that fails,
        /// or an empty string when all pass; Write treats any non-empty result as a refusal.
        /// </summary>
        public static string Validate(UnattendSettings s)
        {
            string name = (s.ComputerName ?? "").Trim();
            if (name.Length == 0)
                return "Le nom d'ordinateur est vide : saisissez un nom, ou * pour un nom automatique.";
            // A real name must be 15 characters or fewer, use only letters, digits and hyphens,
            // and not be all digits; "PC-01" passes, while "12345" fails on the last rule.
            if (name != "*")
            {
                if (name.Length > 15)
                    return "Le nom d'ordinateur ne peut pas dépasser 15 caractères.";
                if (!Regex.IsMatch(name, "^[A-Za-z0-9-]+$"))
                    return "Le nom d'ordinateur ne peut contenir que des lettres, des chiffres et des tirets.";
                if (Regex.IsMatch(name, "^[0-9]+$"))
                    return "Le nom d'ordinateur ne peut pas être composé uniquement de chiffres.";
            }
            // Language is not trimmed: "fr-CA" passes, while "fr-ca" and " fr-CA" fail.
            if (!Regex.IsMatch(s.Language ?? "", "^[a-z]{2,3}-[A-Z]{2}$"))
                return "La langue doit avoir la forme fr-CA, fr-FR, en-US...";
            string keyboard = (s.KeyboardLayout ?? "").Trim();
            // One to four hex digits, a colon, then eight hex digits; 1009:00011009 passes and
            // 1009:1009 fails.
            if (keyboard.Length > 0 && !Regex.IsMatch(keyboard, "^[0-9A-Fa-f]{1,4}:[0-9A-Fa-f]{8}$"))
                return "La disposition du clavier doit avoir la forme LCID:KLID (ex. 1009:00011009 pour le Canadien multilingue standard), ou être laissée sur « déduite de la langue ».";
            // Only checks that the value is not blank, not that it appears in TimeZones.All; this
            // also ensures Build can call Trim on it.
            if ((s.TimeZone ?? "").Trim().Length == 0)
                return "Choisissez un fuseau horaire.";
            string account = (s.AccountName ?? "").Trim();
            // The account is optional. When given, it must be 20 characters or fewer, contain none
            // of the listed characters, and not match a reserved name, compared in lowercase.
            if (account.Length > 0)
            {
                if (account.Length > 20)
                    return "Le nom du compte ne peut pas dépasser 20 caractères.";
                if (account.IndexOfAny(new[] { '\\', '/', '"', '[', ']', ':', '|', '<', '>', '+', '=', ';', ',', '?', '*', '@' }) >= 0)
                    return "Le nom du compte contient un caractère interdit.";
                string lower = account.ToLowerInvariant();
                if (lower == "administrator" || lower == "administrateur" || lower == "guest" || lower == "invité" || lower == "system")
                    return "Ce nom de compte est réservé par Windows.";
            }
            return "";
        }

        /// <summary>
        /// Expects settings that have passed Validate, since TimeZone is trimmed without a null
        /// check. The specialize pass sets the computer name, the time zone and the optional
        /// organization. The oobeSystem pass sets the locales, then the OOBE options and an
        /// optional local account inside a second Shell-Setup component. ShellComponent writes only
        /// an opening tag, so each one must be closed by the matching component line appended after
        /// it.
        /// </summary>
        public static string Build(UnattendSettings s, string arch)
        {
            string account = (s.AccountName ?? "").Trim();
            bool hasAccount = account.Length > 0;
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<unattend xmlns=\"" + SchemaNs + "\">");
            sb.AppendLine("  <settings pass=\"specialize\">");
            sb.AppendLine("    " + ShellComponent(arch));
            sb.AppendLine("      <ComputerName>" + Esc((s.ComputerName ?? "*").Trim()) + "</ComputerName>");
            sb.AppendLine("      <TimeZone>" + Esc(s.TimeZone.Trim()) + "</TimeZone>");
            if ((s.Organization ?? "").Trim().Length > 0)
                sb.AppendLine("      <RegisteredOrganization>" + Esc(s.Organization.Trim()) + "</RegisteredOrganization>");
            sb.AppendLine("    </component>");
            sb.AppendLine("  </settings>");
            sb.AppendLine("  <settings pass=\"oobeSystem\">");
            sb.AppendLine("    <component name=\"Microsoft-Windows-International-Core\" processorArchitecture=\"" + arch + "\" publicKeyToken=\"31bf3856ad364e35\" language=\"neutral\" versionScope=\"nonSxS\" xmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            string keyboard = (s.KeyboardLayout ?? "").Trim();
            // InputLocale uses the chosen keyboard layout if there is one, otherwise the language;
            // fr-CA with no layout gives fr-CA in all four locale fields.
            sb.AppendLine("      <InputLocale>" + Esc(keyboard.Length > 0 ? keyboard : s.Language) + "</InputLocale>");
            sb.AppendLine("      <SystemLocale>" + Esc(s.Language) + "</SystemLocale>");
            sb.AppendLine("      <UILanguage>" + Esc(s.Language) + "</UILanguage>");
            sb.AppendLine("      <UserLocale>" + Esc(s.Language) + "</UserLocale>");
            sb.AppendLine("    </component>");
            sb.AppendLine("    " + ShellComponent(arch));
            sb.AppendLine("      <OOBE>");
            if (s.SkipOobe)
            {
                sb.AppendLine("        <HideEULAPage>true</HideEULAPage>");
                sb.AppendLine("        <HideOEMRegistrationScreen>true</HideOEMRegistrationScreen>");
                sb.AppendLine("        <HideOnlineAccountScreens>true</HideOnlineAccountScreens>");
                sb.AppendLine("        <HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE>");
                sb.AppendLine("        <NetworkLocation>Work</NetworkLocation>");
                sb.AppendLine("        <ProtectYourPC>3</ProtectYourPC>");
                // Skipping the local account screen and the machine and user setup is requested
                // only when an account is defined here.
                if (hasAccount)
                {
                    sb.AppendLine("        <HideLocalAccountScreen>true</HideLocalAccountScreen>");
                    sb.AppendLine("        <SkipMachineOOBE>true</SkipMachineOOBE>");
                    sb.AppendLine("        <SkipUserOOBE>true</SkipUserOOBE>");
                }
            }
            sb.AppendLine("      </OOBE>");
            if (hasAccount)
            {
                sb.AppendLine("      <UserAccounts>");
                sb.AppendLine("        <LocalAccounts>");
                sb.AppendLine("          <LocalAccount wcm:action=\"add\">");
                sb.AppendLine("            <Name>" + Esc(account) + "</Name>");
                sb.AppendLine("            <DisplayName>" + Esc(account) + "</DisplayName>");
                // The new account is placed in the Administrators group.
                sb.AppendLine("            <Group>Administrators</Group>");
                // With an empty password, no Password element is written at all.
                if ((s.AccountPassword ?? "").Length > 0)
                {
                    sb.AppendLine("            <Password>");
                    sb.AppendLine("              <Value>" + Esc(s.AccountPassword) + "</Value>");
                    sb.AppendLine("              <PlainText>true</PlainText>");
                    sb.AppendLine("            </Password>");
                }
                sb.AppendLine("          </LocalAccount>");
                sb.AppendLine("        </LocalAccounts>");
                sb.AppendLine("      </UserAccounts>");
            }
            sb.AppendLine("    </component>");
            sb.AppendLine("  </settings>");
            sb.AppendLine("</unattend>");
            return sb.ToString();
        }

        private static string ShellComponent(string arch)
        {
            return "<component name=\"Microsoft-Windows-Shell-Setup\" processorArchitecture=\"" + arch + "\" publicKeyToken=\"31bf3856ad364e35\" language=\"neutral\" versionScope=\"nonSxS\" xmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">";
        }

        /// <summary>
        /// SecurityElement.Escape replaces XML special characters such as &lt; and &amp;, and null
        /// becomes an empty string.
        /// </summary>
        private static string Esc(string v)
        {
            return SecurityElement.Escape(v ?? "");
        }

        /// <summary>
        /// winRoot is the folder that contains the Windows directory, so D:\ checks
        /// D:\Windows\SysWOW64; amd64 is returned when that folder exists, otherwise x86.
        /// </summary>
        public static string ArchOf(string winRoot)
        {
            if (!Directory.Exists(Path.Combine(winRoot, "Windows\\SysWOW64")))
                return "x86";
            return "amd64";
        }

        /// <summary>
        /// Returns a French summary on success, or an empty string when the settings are invalid or
        /// any exception occurs, and logs the outcome either way.
        /// </summary>
        public static string Write(string winRoot, UnattendSettings s, Action<string> log)
        {
            try
            {
                string error = Validate(s);
                if (error.Length > 0)
                {
                    log("réponses automatiques : réglages invalides (" + error + ")");
                    return "";
                }
                // The architecture is found before building because it fills the
                // processorArchitecture attribute of every component.
                string arch = ArchOf(winRoot);
                string xml = Build(s, arch);
                string dir = Path.Combine(winRoot, "Windows\\Panther\\Unattend");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "unattend.xml");
                // An existing answer file has its attributes reset, so a read-only file can still
                // be copied and overwritten. It is then copied beside itself with the
                // .avant-deploiement suffix, replacing any earlier backup. Failures in this step
                // are ignored and the write goes ahead.
                if (File.Exists(path))
                {
                    try
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Copy(path, path + ".avant-deploiement", true);
                    }
                    catch
                    {
                    }
                }
                // Saved as UTF-8 without a byte-order mark, which matches the encoding declared in
                // the XML header.
                File.WriteAllText(path, xml, new UTF8Encoding(false));
                string account = (s.AccountName ?? "").Trim();
                log("réponses automatiques : unattend.xml écrit (" + arch + ", nom « " + s.ComputerName + " », langue " + s.Language
                    + (account.Length > 0 ? ", compte « " + account + " »" : ", sans compte prédéfini") + ")");
                return "réponses automatiques posées (nom d'ordinateur « " + s.ComputerName + " », langue " + s.Language
                    + (account.Length > 0 ? ", compte local « " + account + " »" : "") + ")";
            }
            catch (Exception ex)
            {
                log("réponses automatiques : écriture impossible (" + ex.Message + ")");
                return "";
            }
        }
    }
}
