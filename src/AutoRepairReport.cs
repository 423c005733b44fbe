using System;
using System.Collections.Generic;

namespace DiskCloner
{
    /// <summary>Bilan d'une réparation automatique (AutoRepair.Run), base du rapport PDF.</summary>
    public sealed class AutoRepairReport
    {
        public DateTime Started;
        public DateTime Finished;
        public bool Online;
        public string TargetLabel = "";
        public string WindowsVersion = "";
        public string Verdict = "";
        public string VerdictKind = "";        // "success", "warning" ou "error"
        public string Error = "";
        public string DiskHealthLine = "";
        public string BootBefore = "";
        public string BootAfter = "";
        public string PdfPath = "";
        public List<string> FindingsBefore = new List<string>();
        public List<string> FindingsAfter = new List<string>();
        public List<string> Advice = new List<string>();
        public List<DumpInfo> Dumps = new List<DumpInfo>();
        public List<AutoAction> Actions = new List<AutoAction>();
    }

    /// <summary>Une réparation appliquée et son résultat ("OK : …", "ATTENTION : …" ou "ÉCHEC : …").</summary>
    public sealed class AutoAction
    {
        public string Id = "";
        public string Title = "";
        public string Result = "";
        public bool Ok;
        public bool Warn;
    }
}
