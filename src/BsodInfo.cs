#pragma warning disable CS0169
using System.IO.Pipes;
using System.ComponentModel;
using System.Management;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shell;

namespace DiskCloner
{
/// <summary>
/// Description d'un code d'arrêt Windows (BSOD) : code, nom court,
/// signification, causes probables, vérifications manuelles et
/// corrections automatiques.
/// </summary>
public sealed class BsodInfo
{
    /// <summary>
    /// CodeText always gives 8 hex digits, e.g. 0x9F becomes "0x0000009F".
    /// </summary>
    public uint   Code;
    /// <summary>
    /// HwText maps 2 and above to probable hardware, 1 to possible hardware, and everything else,
    /// including negatives, to software.
    /// </summary>
    public int    Hw;                // 0 logiciel, 1 matériel possible, 2+ matériel probable
    public string Name    = "";      // nom court, ex "CRITICAL_PROCESS_DIED"
    public string Meaning = "";
    public string[] Causes  = new string[0];
    public string[] Steps   = new string[0];
    public string[] AutoFixes = new string[0];
    public string Category = "KRN";

    /// <summary>Code hexadécimal au format BugCheck WinDbg : 0x0000009F.</summary>
    public string CodeText { get { return "0x" + Code.ToString("X8"); } }

    /// <summary>
    /// An unknown category key falls back to the "KRN" entry, so BsodData.Categories must contain
    /// "KRN".
    /// </summary>
    public BsodCategory Cat
    {
        get
        {
            BsodCategory c;
            if (!BsodData.Categories.TryGetValue(Category, out c))
                return BsodData.Categories["KRN"];
            return c;
        }
    }

    public string HwText
    {
        get
        {
            if (Hw >= 2) return "Suspect matériel probable";
            if (Hw == 1) return "Matériel possible";
            return "Cause logicielle probable";
        }
    }
}
}
