/*
 * Queries Windows Defender through WMI in root\Microsoft\Windows\Defender. CheckEngineState reads
 * MSFT_MpComputerStatus and turns the service flag and running mode into a SecCheck. RunScan
 * starts a scan through MSFT_MpScan. It then reads MSFT_MpThreatDetection and keeps detections
 * from around the time of the run. Both methods catch their own failures and report them as French
 * text, so callers always get a result object back.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace DiskCloner
{
    /// <summary>
    /// One detection copied out of MSFT_MpThreatDetection; RunScan fills every string field with a
    /// non-null value.
    /// </summary>
    public sealed class ThreatFound
    {
        public string Name = "";
        public string Resource = "";
        public DateTime When;
        public string Severity = "";
    }

    /// <summary>
    /// Available means the Defender namespace connected, Ran means the Start call returned without
    /// throwing, and Error holds the French message when either step failed.
    /// </summary>
    public sealed class AvScanResult
    {
        public bool Ran;
        public bool Available;
        public TimeSpan Duration;
        public string RunningMode = "";
        public List<ThreatFound> Threats = new List<ThreatFound>();
        public string Error = "";
    }

    public static class PcCareAntivirus
    {
        // ---------------------------------------------------------------- état moteur
        public static SecCheck CheckEngineState()
        {
            // Every branch inside the loop returns, so only the first MSFT_MpComputerStatus
            // instance is examined; an empty result set falls through to the "introuvable" check
            // at the end.
            try
            {
                var scope = new ManagementScope(@"root\Microsoft\Windows\Defender");
                scope.Connect();
                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_MpComputerStatus")))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string mode = "Normal";
                        try { mode = Convert.ToString(o["AMRunningMode"]) ?? "Normal"; } catch { }
                        bool svcEnabled = false;
                        // If AMServiceEnabled cannot be converted, the flag stays false and the
                        // engine is reported as "bad", the same as a disabled service.
                        try { svcEnabled = Convert.ToBoolean(o["AMServiceEnabled"]); } catch { }

                        if (!svcEnabled)
                            return new SecCheck { Title = "Moteur d'analyse antivirus", Status = "bad",
                                Detail = "Le moteur de Windows Defender n'est pas actif sur ce PC.",
                                Advice = "Vérifiez qu'un antivirus est installé et actif sur ce PC." };
                        // Passive mode is reported as info rather than bad: another product holds
                        // real-time protection, but on-demand scans can still run.
                        if (mode == "Passive")
                            return new SecCheck { Title = "Moteur d'analyse antivirus", Status = "info",
                                Detail = "Windows Defender est en mode passif (un autre antivirus protège ce PC en temps réel) ; l'analyse à la demande reste disponible." };
                        return new SecCheck { Title = "Moteur d'analyse antivirus", Status = "ok",
                            Detail = "Windows Defender prêt à analyser (mode " + mode + ")." };
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing namespace or a failed query becomes an info check, with the exception
                // message placed in Advice.
                return new SecCheck { Title = "Moteur d'analyse antivirus", Status = "info",
                    Detail = "Impossible d'interroger Windows Defender sur ce PC.", Advice = ex.Message };
            }
            return new SecCheck { Title = "Moteur d'analyse antivirus", Status = "info",
                Detail = "Windows Defender introuvable sur ce PC." };
        }

        // ---------------------------------------------------------------- analyse
        public static AvScanResult RunScan(byte scanType, Action<string> log)
        {
            var result = new AvScanResult();
            // A null log becomes a no-op, so the lg calls below need no null checks.
            Action<string> lg = log ?? (s => { });
            var sw = System.Diagnostics.Stopwatch.StartNew();
            DateTime started = DateTime.Now;

            try
            {
                var scope = new ManagementScope(@"root\Microsoft\Windows\Defender");
                scope.Connect();
                // Set as soon as Connect succeeds, so Available can be true even when starting the
                // scan fails.
                result.Available = true;

                using (var mc = new ManagementClass(scope, new ManagementPath("MSFT_MpScan"), null))
                {
                    var inParams = mc.GetMethodParameters("Start");
                    // The byte goes straight to MSFT_MpScan.Start; the log text treats 1 as a
                    // quick scan and any other value as a full scan.
                    inParams["ScanType"] = scanType;
                    lg(scanType == 1 ? "Analyse rapide en cours (moteur Windows Defender)…" : "Analyse complète en cours (moteur Windows Defender)…");
                    mc.InvokeMethod("Start", inParams, null);
                }
                result.Ran = true;
            }
            catch (ManagementException mex)
            {
                // NotFound or InvalidClass means the scan class or namespace is absent; any other
                // WMI error passes on Defender's own message.
                if (mex.ErrorCode == ManagementStatus.NotFound || mex.ErrorCode == ManagementStatus.InvalidClass)
                    result.Error = "Windows Defender n'est pas disponible pour lancer une analyse sur ce PC (un autre antivirus a peut-être pris sa place).";
                else
                    result.Error = "Windows Defender a refusé de lancer l'analyse : " + mex.Message;
            }
            catch (Exception ex)
            {
                result.Error = "Analyse impossible : " + ex.Message;
            }

            sw.Stop();
            result.Duration = sw.Elapsed;

            // Detections are read only after a successful start; any failure here is swallowed and
            // leaves Threats empty or partial.
            if (result.Ran)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                        "SELECT * FROM MSFT_MpThreatDetection"))
                    {
                        foreach (ManagementObject o in searcher.Get())
                        {
                            DateTime when = DateTime.MinValue;
                            try { when = ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["InitialDetectionTime"])); }
                            catch { }
                            // Detections first seen more than ten seconds before the start are
                            // skipped. For a start at 10:00:00, a detection at 09:59:55 is kept
                            // and one at 09:59:49 is dropped. An unparseable time stays
                            // DateTime.MinValue, so that detection is also dropped.
                            if (when < started.AddSeconds(-10)) continue;

                            string res = "";
                            // Only the first affected resource is kept; a missing or empty array
                            // leaves it blank.
                            try { var arr = o["Resources"] as string[]; if (arr != null && arr.Length > 0) res = arr[0]; } catch { }
                            uint sev = 0;
                            try { sev = Convert.ToUInt32(o["SeverityID"]); } catch { }

                            result.Threats.Add(new ThreatFound
                            {
                                Name = Convert.ToString(o["ThreatName"]) ?? "Menace non nommée",
                                Resource = res,
                                When = when,
                                Severity = SeverityName(sev)
                            });
                        }
                    }
                }
                catch { /* lecture secondaire, non bloquante */ }
            }
            return result;
        }

        private static string SeverityName(uint code)
        {
            // Codes 1, 2, 4 and 5 get labels; 0 (also used for an unreadable SeverityID), 3 and
            // any other value give "Non classée".
            switch (code)
            {
                case 5: return "Sévère";
                case 4: return "Élevée";
                case 2: return "Moyenne";
                case 1: return "Faible";
                default: return "Non classée";
            }
        }
    }
}
