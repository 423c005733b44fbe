using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;

namespace DiskCloner
{
    /// <summary>État d'un point de sécurité pour la liste de contrôle.</summary>
    public enum SecState { Ok, Info, Action, Activation, Error }

    /// <summary>Un point de sécurité vérifié (lecture seule).</summary>
    public sealed class SecCheck
    {
        public string Title = "";
        public string Status = "info";      // "ok", "warn", "bad" ou "info"
        public string Detail = "";
        public string Advice = "";
        public bool NeedsActivation;        // se corrige en activant (Windows, abonnement antivirus)
        public bool Unreadable;             // l'état n'a pas pu être lu

        public SecState State
        {
            get
            {
                if (Unreadable) return SecState.Error;
                if (Status == "ok") return SecState.Ok;
                if (Status == "info") return SecState.Info;
                return NeedsActivation ? SecState.Activation : SecState.Action;
            }
        }
    }

    /// <summary>
    /// Sécurité du PC en trois points : antivirus (Centre de sécurité Windows, WMI SecurityCenter2),
    /// pare-feu (profils du pare-feu Windows, ou pare-feu tiers déclaré) et activation de Windows
    /// (SoftwareLicensingProduct). Rien n'est modifié.
    /// </summary>
    public static class PcCareSecurity
    {
        const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

        public static List<SecCheck> Scan()
        {
            return new List<SecCheck> { CheckAntivirus(), CheckFirewall(), CheckActivation() };
        }

        public static List<SecCheck> Inspect() { return Scan(); }

        public static List<SecCheck> RunAll() { return Scan(); }

        // productState : bits 12-15 = état (0 arrêté, 1 actif, 2 en pause, 3 expiré), bits 4-7 = signatures (0 à jour).
        static List<KeyValuePair<string, uint>> SecurityCenterProducts(string wmiClass)
        {
            var list = new List<KeyValuePair<string, uint>>();
            using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM " + wmiClass))
                foreach (ManagementObject o in s.Get())
                    list.Add(new KeyValuePair<string, uint>(Convert.ToString(o["displayName"]) ?? "", Convert.ToUInt32(o["productState"])));
            return list;
        }

        static SecCheck CheckAntivirus()
        {
            const string title = "Antivirus";
            List<KeyValuePair<string, uint>> av;
            try { av = SecurityCenterProducts("AntiVirusProduct"); }
            catch { return PcCareAntivirus.CheckEngineState(); }   // pas de Centre de sécurité (Windows Server)
            if (av.Count == 0)
                return new SecCheck { Title = title, Status = "bad", Detail = "Aucun antivirus n'est déclaré sur ce PC.",
                    Advice = "Activez Windows Defender (Sécurité Windows → Protection contre les virus et menaces) ou installez un antivirus." };
            foreach (var p in av)
                if (((p.Value >> 12) & 0xF) == 1)
                {
                    if (((p.Value >> 4) & 0xF) != 0)
                        return new SecCheck { Title = title, Status = "warn", Detail = p.Key + " est actif, mais ses définitions de virus ne sont pas à jour.",
                            Advice = "Lancez la mise à jour de l'antivirus (connexion Internet requise)." };
                    return new SecCheck { Title = title, Status = "ok", Detail = p.Key + " est actif et à jour." };
                }
            foreach (var p in av)
                if (((p.Value >> 12) & 0xF) == 3)
                    return new SecCheck { Title = title, Status = "bad", NeedsActivation = true, Detail = "L'abonnement de " + p.Key + " a expiré : le PC n'est plus protégé.",
                        Advice = "Renouvelez ou activez l'abonnement, ou désinstallez cet antivirus pour que Windows Defender reprenne la main." };
            return new SecCheck { Title = title, Status = "bad", Detail = av[0].Key + " est installé mais sa protection en temps réel est arrêtée.",
                Advice = "Réactivez la protection en temps réel dans l'antivirus." };
        }

        static SecCheck CheckFirewall()
        {
            const string title = "Pare-feu";
            try
            {
                foreach (var p in SecurityCenterProducts("FirewallProduct"))
                    if (((p.Value >> 12) & 0xF) == 1)
                        return new SecCheck { Title = title, Status = "ok", Detail = "Le pare-feu " + p.Key + " protège ce PC." };
            }
            catch { }
            try
            {
                string[] profiles = { "DomainProfile", "StandardProfile", "PublicProfile" };
                string[] names = { "domaine", "privé", "public" };
                var off = new List<string>();
                for (int i = 0; i < profiles.Length; i++)
                {
                    object v = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profiles[i], "EnableFirewall", null);
                    if (v == null) throw new InvalidOperationException("réglage du pare-feu Windows introuvable");
                    if (Convert.ToInt32(v) == 0) off.Add(names[i]);
                }
                if (off.Count == 0)
                    return new SecCheck { Title = title, Status = "ok", Detail = "Le pare-feu Windows est actif sur tous les réseaux." };
                return new SecCheck { Title = title, Status = "bad", Detail = "Le pare-feu Windows est désactivé pour le réseau " + string.Join(", ", off.ToArray()) + ".",
                    Advice = "Réactivez-le : Sécurité Windows → Pare-feu et protection du réseau." };
            }
            catch (Exception ex)
            {
                return new SecCheck { Title = title, Unreadable = true, Detail = "Impossible de lire l'état du pare-feu.", Advice = ex.Message };
            }
        }

        static SecCheck CheckActivation()
        {
            const string title = "Activation de Windows";
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID = '" + WindowsAppId + "' AND PartialProductKey IS NOT NULL"))
                    foreach (ManagementObject o in s.Get())
                    {
                        if (Convert.ToUInt32(o["LicenseStatus"]) == 1)
                            return new SecCheck { Title = title, Status = "ok", Detail = "Windows est activé (" + Convert.ToString(o["Name"]) + ")." };
                        return new SecCheck { Title = title, Status = "bad", NeedsActivation = true, Detail = "Windows n'est pas activé : certaines mises à jour et réglages sont limités.",
                            Advice = "Activez Windows : Paramètres → Système → Activation." };
                    }
                return new SecCheck { Title = title, Status = "bad", NeedsActivation = true, Detail = "Aucune clé de produit Windows n'est installée.",
                    Advice = "Activez Windows : Paramètres → Système → Activation." };
            }
            catch (Exception ex)
            {
                return new SecCheck { Title = title, Unreadable = true, Detail = "Impossible de lire l'état d'activation de Windows.", Advice = ex.Message };
            }
        }
    }
}
