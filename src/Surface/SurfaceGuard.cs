using System;
using System.Collections.Generic;
using System.IO;
using DiskCloner.Recovery;

namespace DiskCloner.Surface
{
    /// <summary>
    /// Ce que la réparation de surface accepte : un disque dur à plateaux qui n'est pas
    /// celui du PC ; et la carte d'erreurs d'un sauvetage fait depuis ce même disque.
    /// </summary>
    public static class SurfaceGuard
    {
        /// <summary>Vide si le disque peut être réparé, sinon la raison du refus.</summary>
        public static string Check(DiskInfo d, int rpm, string media, bool assumeHdd)
        {
            if (d.IsProtected) return "Disque du PC : jamais touché.";
            if (d.BusType == 17) return "NVMe : réparation de surface refusée.";
            string m = (media ?? "").ToUpperInvariant();
            if (rpm == 1 || m.StartsWith("SSD", StringComparison.Ordinal) || m.StartsWith("SCM", StringComparison.Ordinal))
                return "SSD ou mémoire flash : réécrire des secteurs n'y répare rien et use la mémoire. Réparation refusée.";
            if (rpm > 1 || m.StartsWith("HDD", StringComparison.Ordinal) || assumeHdd) return "";
            return "Le type de ce disque est inconnu (ni vitesse de rotation ni type de support lisibles) : la réparation est réservée aux disques durs à plateaux.";
        }

        /// <summary>
        /// La carte de sauvetage la plus récente dont la source est ce disque, avec ses
        /// zones illisibles ; null s'il n'y en a pas.
        /// </summary>
        public static string FindSourceMap(string rsDir, PhysicalDiskSource src, out List<MapRange> errs)
        {
            errs = null;
            if (!Directory.Exists(rsDir)) return null;
            string best = null;
            foreach (string path in Directory.GetFiles(rsDir, "*.carte.txt"))
            {
                try
                {
                    SourceIdentity id;
                    string key, marker, why;
                    AcquisitionMap m = AcquisitionMap.Parse(File.ReadAllText(path), out id, out key, out marker);
                    if (id == null || !id.SameAs(src.Identity, out why) || m.Size != src.Length) continue;
                    if (best != null && File.GetLastWriteTimeUtc(path) <= File.GetLastWriteTimeUtc(best)) continue;
                    best = path;
                    errs = m.Snapshot(RangeState.Error);
                }
                catch (Exception ex)
                {
                    if (!(ex is FormatException) && !(ex is IOException) && !(ex is UnauthorizedAccessException)
                        && !(ex is ArgumentException) && !(ex is OverflowException)) throw;
                }
            }
            return best;
        }
    }
}
