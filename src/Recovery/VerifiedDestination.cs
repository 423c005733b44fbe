/*
 * Holds a destination root and its source disk, constructible only within the assembly, and maps
 * relative names to full paths that must stay under that root.
 */
using System;
using System.IO;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Destination deja verifiee par RecoveryDestinationGuard : chaque fichier
    /// ensuite ecrit doit rester sous sa racine.
    /// </summary>
    public sealed class VerifiedDestination
    {
        public readonly string Root;
        public readonly int SourceDisk;

        internal VerifiedDestination(string root, int sourceDisk) { Root = root; SourceDisk = sourceDisk; }

        public string Resolve(string relative)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative))
                throw new ArgumentException("Chemin relatif attendu : " + relative);
            string combined = Path.GetFullPath(Path.Combine(Root, relative));
            string prefix = Root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Requiring root plus a separator refuses a sibling such as Root + "2". Because
            // GetFullPath collapses ".." first, "..\x" is refused too.
            if (!combined.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Chemin hors de la destination refuse : " + relative);
            return combined;
        }
    }
}
