using System;
using System.IO;
using DiskCloner.Recovery;
using DiskCloner.Rescue;

namespace DiskCloner.Repair
{
    /// <summary>
    /// Reconnaît une copie de sauvetage : un disque que désigne la carte d'un sauvetage
    /// terminé. Jamais le disque du système.
    /// </summary>
    public static class RepairGuard
    {
        /// <summary>Vide si le disque est bien une copie de sauvetage terminée ; sinon la raison.</summary>
        public static string Check(DiskInfo d, string rsDir, out string mapFile, out long clonedBytes)
        {
            mapFile = "";
            clonedBytes = 0;
            if (d == null) return "Disque introuvable.";
            if (d.IsProtected) return "Disque du PC : jamais réparé par cet outil.";
            if (!Directory.Exists(rsDir)) return "Aucune carte de sauvetage sur ce poste.";
            string key = RescueGuard.DestinationKey(d);
            string unfinished = "";
            foreach (string path in Directory.GetFiles(rsDir, "*.carte.txt"))
            {
                try
                {
                    SourceIdentity id;
                    string dest, marker;
                    AcquisitionMap m = AcquisitionMap.Parse(File.ReadAllText(path), out id, out dest, out marker);
                    if (dest != key) continue;
                    if (marker != "FIN") { unfinished = path; continue; }
                    if (m.Size <= 0 || (ulong)m.Size > d.Size) continue;
                    mapFile = path;
                    clonedBytes = m.Size;
                    return "";
                }
                catch (Exception ex)
                {
                    if (!(ex is FormatException) && !(ex is IOException) && !(ex is UnauthorizedAccessException)
                        && !(ex is ArgumentException) && !(ex is OverflowException)) throw;
                }
            }
            return unfinished.Length > 0
                ? "La copie n'est pas terminée : ne réparez rien tant qu'elle n'est pas finie."
                : "Pas une copie de sauvetage de ce logiciel (aucune carte ne désigne ce disque).";
        }
    }
}
