using System;

namespace DiskCloner
{
    /// <summary>Étapes d'une copie, valeurs de CloneProgressState.Phase.</summary>
    public static class ClonePhase
    {
        public const string ReadingSourcePartitions = "plan";   // analyse du disque source
        public const string PreCloning = "table";               // écriture de la table de partitions
        public const string Cloning = "copy";
        public const string Verifying = "verify";
    }

    public sealed partial class CloneProgressState
    {
        // contexte de l'opération (reprise d'un déploiement)
        public bool IsCloning;
        public string StatePath = "";
        public string JobId = "";
        public string Operation = "";
        public int EditionIndex;

        /// <summary>Le moteur a commencé : il analyse, copie ou vérifie.</summary>
        public bool Running { get { return BytesCopied > 0 || Phase != ClonePhase.Cloning; } }

        public ulong TotalDone { get { return (ulong)Math.Max(0, BytesCopied); } }

        /// <summary>Temps restant estimé d'après le débit courant (0 si inconnu).</summary>
        public double EtaSeconds
        {
            get
            {
                if (SpeedMBs <= 0 || PlannedBytes <= BytesCopied) return 0;
                return (PlannedBytes - BytesCopied) / 1048576.0 / SpeedMBs;
            }
        }
    }
}
