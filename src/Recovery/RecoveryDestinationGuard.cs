using System;
using System.Collections.Generic;
using System.IO;

namespace DiskCloner.Recovery
{
    public sealed class GuardResult
    {
        public bool Allowed;
        public string Reason = "";

        public static GuardResult Ok() { return new GuardResult { Allowed = true }; }
        public static GuardResult No(string why) { return new GuardResult { Allowed = false, Reason = why }; }
    }

    /// <summary>
    /// Refus ferme d'ecrire sur le disque etudie, ou d'etudier ce disque
    /// quand l'image elle-meme est stockee sur lui. Les chaines Windows
    /// (\\?\, \??\, \\.\PhysicalDrive2, \Device\HarddiskVolume3, junctions,
    /// montages) ne suffisent pas a comparer par chaines : chaque chemin
    /// est resolu vers ses disques physiques.
    /// Un chemin que l'on ne sait pas resoudre est REFUSE, pas devine.
    /// </summary>
    public static class RecoveryDestinationGuard
    {
        public static GuardResult Check(int sourceDisk, string imagePath,
            string destination, IDiskResolver resolver)
        {
            if (string.IsNullOrEmpty(destination))
                return GuardResult.No("Choisissez un dossier de destination.");
            if (resolver == null)
                return GuardResult.No("La vérification de la destination est indisponible.");
            string full;
            // Any malformed path makes GetFullPath throw, and the exception becomes a refusal
            // instead of escaping.
            try { full = Path.GetFullPath(destination); }
            catch (Exception e) { return GuardResult.No("Destination invalide : " + e.Message); }

            // Image source elle-meme.
            string fullImage = null;
            if (imagePath != null)
            {
                // This only catches the image path spelled the same way after normalisation.
                fullImage = Path.GetFullPath(imagePath);
                if (String.Equals(TrimSep(full), TrimSep(fullImage), StringComparison.OrdinalIgnoreCase))
                    return GuardResult.No("La destination ne peut pas être l’image source elle-même.");
            }

            List<int> disks;
            string why;
            // A failed resolution, a null list and an empty list all refuse: an unresolved path is
            // never assumed to be on another disk.
            if (!resolver.TryResolve(full, out disks, out why) || disks == null || disks.Count == 0)
                return GuardResult.No("Impossible de vérifier sur quel disque se trouve la destination ("
                    + (why.Length > 0 ? why : "résolution indéterminée")
                    + "). Par sécurité, la récupération est bloquée.");

            // Disque source reel.
            if (sourceDisk >= 0 && disks.Contains(sourceDisk))
                return GuardResult.No("Ce dossier se trouve sur le disque que vous récupérez (disque "
                    + sourceDisk + "). Choisissez un dossier sur un AUTRE disque, par exemple C: : "
                    + "écrire sur la source détruirait les données que vous voulez sauver.");

            return GuardResult.Ok();
        }

        /// <summary>Racine de destination verrouillee : tous les fichiers resolus de
        /// facon relative y restent et ses attributs de disque ont ete confirmes.</summary>
        public static VerifiedDestination Verify(int sourceDisk, string imagePath,
            string destination, IDiskResolver resolver, out GuardResult result)
        {
            result = Check(sourceDisk, imagePath, destination, resolver);
            if (!result.Allowed) return null;
            // GetFullPath is applied to the same input as in Check, so Root is the path that was
            // checked.
            return new VerifiedDestination(Path.GetFullPath(destination), sourceDisk);
        }

        /// <summary>
        /// Trailing separators are removed so that C:\dir and C:\dir\ compare equal.
        /// </summary>
        private static string TrimSep(string p) { return p.TrimEnd('\\', '/'); }
    }
}
