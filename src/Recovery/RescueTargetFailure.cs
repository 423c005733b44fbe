using System;

namespace DiskCloner.Recovery
{
    /// <summary>La destination d'un sauvetage n'accepte plus d'ecriture : le sauvetage s'arrete, sa carte est gardee.</summary>
    public sealed class RescueTargetFailure : Exception
    {
        public RescueTargetFailure(string message, Exception inner) : base(message, inner) { }
    }
}
