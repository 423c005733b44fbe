using System;

namespace DiskCloner.Repair
{
    // One chkdsk execution: the exit code says whether Windows had to
    // fix anything (or could not run at all: -2 in the code below).
    public sealed class ChkdskRun
    {
        public string Partition = "";
        public bool Fix;
        /// <summary>
        /// Stays -1 until a run sets it; -1 matches no case below, so Meaning reports it as
        /// unknown.
        /// </summary>
        public int ExitCode = -1;
        public string Output = "";
        public DateTime Time = DateTime.Now;

        public string Meaning
        {
            get
            {
                // Codes 0, 2 and 3 read differently depending on Fix; code 1 reads the same either
                // way.
                if (ExitCode == 0) return Fix ? "aucune erreur trouvée" : "aucune erreur : rien à corriger";
                if (ExitCode == 1) return "des erreurs ont été trouvées et corrigées";
                if (ExitCode == 2) return Fix ? "nettoyage effectué" : "des erreurs existent : une correction est possible";
                if (ExitCode == -2) return "contrôle impossible : Windows n'a pas pu le lancer";
                if (ExitCode == 3) return Fix ? "la correction n'a pas pu être faite" :
                    "erreurs détectées, ou volume non contrôlable : lisez le texte ci-dessous ; une correction est possible";
                return "résultat inconnu (code " + ExitCode + ")";
            }
        }
    }
}
