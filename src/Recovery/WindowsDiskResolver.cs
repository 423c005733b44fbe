using System;
using System.Collections.Generic;

namespace DiskCloner.Recovery
{
    /// <summary>
    /// Resolveur Windows reel : les disques physiques sur lesquels se trouve
    /// un chemin, independamment de la syntaxe du chemin et de la casse.
    /// </summary>
    public sealed class WindowsDiskResolver : IDiskResolver
    {
        public bool TryResolve(string path, out List<int> disks, out string why)
        {
            disks = null; why = "";
            // Any exception becomes false with its message, which RecoveryDestinationGuard.Check
            // turns into a refusal.
            try { disks = RecoveryNative.PhysicalDisksOf(path); return true; }
            catch (Exception e) { why = e.Message; return false; }
        }
    }
}
