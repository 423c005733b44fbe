using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DiskCloner.Rescue
{
    /// <summary>
    /// Pure safety rules for the rescue clone. No UI, no Windows calls and no engine, so every
    /// rule can be tested without a disk.
    /// </summary>
    public static class RescueGuard
    {
        /// <summary>What must stop the task before it can start.</summary>
        public static RescueGuardResult Check(DiskInfo src, DiskInfo dst)
        {
            var r = new RescueGuardResult();
            // The later rules read both disks and their sizes, so a missing disk stops here with a
            // single refusal.
            if (src == null || dst == null)
            {
                r.Refusals.Add("Choisissez le disque abîmé et le disque de destination.");
                return r;
            }
            // A zero size would make the size comparisons below meaningless.
            if (src.Size == 0)
            {
                r.Refusals.Add("Le disque abîmé ne donne pas sa capacité : il ne peut pas être copié par ce moyen.");
                return r;
            }
            if (dst.Size == 0)
            {
                r.Refusals.Add("Le disque de destination ne donne pas sa capacité : il ne peut pas recevoir de copie.");
                return r;
            }

            // When the disk numbers match, the serial test is skipped. One disk never gets two
            // refusals for the same cause.
            if (src.Number == dst.Number)
            {
                r.Refusals.Add("La source et la destination sont le même disque.");
            }
            else if (SameDevice(src, dst))
            {
                r.Refusals.Add("La source et la destination semblent être le même appareil (même numéro de série).");
            }

            // Never overwrite the Windows disk.
            if (dst.IsProtected)
            {
                r.Refusals.Add("Le disque de destination est le disque du système : il ne peut jamais être écrasé.");
            }

            // The copy must fit completely, otherwise the clone would be cut short in a way the
            // technician did not ask for. Going the other way is useful, so no bound there.
            if (dst.Size < src.Size)
            {
                r.Refusals.Add("Le disque de destination (" + Gb(dst.Size) + ") est plus petit que le disque abîmé (" +
                    Gb(src.Size) + "). Pour récupérer seulement les fichiers sur un disque plus petit, utilisez la Récupération de données.");
            }

            // Sector sizes must match exactly; a larger destination does not make up for a
            // different sector size.
            if (dst.LogicalSectorSize != src.LogicalSectorSize)
            {
                r.Refusals.Add("Les deux disques n'ont pas la même taille de secteur (" + src.LogicalSectorSize + " et " +
                    dst.LogicalSectorSize + " octets) : la copie secteur par secteur ne serait pas utilisable.");
            }

            // Warnings are only added while Allowed holds, so a refused task shows only its
            // refusals.
            if (r.Allowed && Twins(src, dst))
            {
                r.Warnings.Add("Les deux disques sont du même modèle et de la même taille sans numéro de série distinct : la reconnexion" +
                    " automatique de la destination est désactivée (si un câble lâche, la copie s'arrête et se reprend à la main).");
            }
            if (r.Allowed && dst.Size > src.Size)
            {
                r.Warnings.Add("Le disque de destination est plus grand de " + Gb(dst.Size - src.Size) +
                    " : cet espace restera libre, à étendre ensuite si besoin.");
            }
            return r;
        }

        /// <summary>True when the two disks look like the same model of the same size. Without a
        /// distinct serial number, reconnection could then answer to the wrong disk.</summary>
        public static bool Twins(DiskInfo a, DiskInfo b)
        {
            if (a == null || b == null) return false;
            if (a.Size != b.Size || (a.FriendlyName ?? "") != (b.FriendlyName ?? "")) return false;
            var sa = (a.SerialNumber ?? "").Trim();
            var sb = (b.SerialNumber ?? "").Trim();
            // Equal serials also count as twins, because the serial then cannot tell the two disks
            // apart. A blank serial on either side does too.
            return sa.Length == 0 || sb.Length == 0 || string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Two different disk numbers that are in fact the same device (a disk listed twice,
        /// or two adapters answering for the same unit).</summary>
        static bool SameDevice(DiskInfo a, DiskInfo b)
        {
            var sa = (a.SerialNumber ?? "").Trim();
            var sb = (b.SerialNumber ?? "").Trim();
            // Two blank serials never count as the same device. That case is left to Twins as a
            // warning, not a refusal.
            return sa.Length > 0 && string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase) &&
                   a.Size == b.Size && (a.FriendlyName ?? "") == (b.FriendlyName ?? "");
        }

        public static string Gb(ulong bytes)
        {
            // Binary gigabytes with a French decimal comma: 500107862016 bytes gives "465,8 Go".
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("fr-CA")) + " Go";
        }

        /// <summary>
        /// Identifies a destination DISK — not a drive letter, and not the exact disk number: that
        /// number changes from one boot to the next when external drives are attached or detached.
        /// Size, model and serial number identify the device; when there are twins, see
        /// RescueGuard.Twins.
        /// </summary>
        public static string DestinationKey(DiskInfo d)
        {
            // The disk number is left out so the key survives renumbering. Twins produce the same
            // key, which is why Twins is checked separately.
            return "DISQUE|" + d.Size + "|" + (d.FriendlyName ?? "") + "|" + (d.SerialNumber ?? "").Trim();
        }

        /// <summary>File name that ties a progress map to one precise copy, so another job never
        /// reuses it.</summary>
        public static string MapFileName(DiskInfo src, DiskInfo dst)
        {
            // Any change in size, name or serial on either side gives another file name. Changing
            // this key format also orphans every map already saved.
            var key = src.Size + "|" + (src.FriendlyName ?? "") + "|" + (src.SerialNumber ?? "").Trim() + ">" + DestinationKey(dst);
            using (var sha = SHA1.Create())
            {
                // The hash only shortens the key into a stable file name.
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                var sb = new StringBuilder("sauvetage-");
                // The first 8 hash bytes give 16 hex characters, as in "sauvetage-" + 16 hex
                // digits + ".carte.txt".
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.Append(".carte.txt").ToString();
            }
        }
    }
}
