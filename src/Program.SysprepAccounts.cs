using System.Collections.Generic;
using System.Windows.Controls;

namespace DiskCloner
{
    public static partial class Program
    {
        // Comptes cochés dans la boîte Sysprep (Tag = nom du compte) : ils seront supprimés sur chaque
        // PC déployé (RunSysprepFlow les passe à PrepareAccountCleanup). Aucun si l'option est décochée.
        private static List<string> TickedSysprepAccounts(CheckBox removeOld, List<CheckBox> accounts)
        {
            List<string> names = new List<string>();
            if (removeOld.IsChecked != true) return names;
            foreach (CheckBox c in accounts)
                if (c.IsChecked == true && c.Tag is string) names.Add((string)c.Tag);
            return names;
        }
    }
}
