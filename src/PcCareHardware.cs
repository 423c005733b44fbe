/*
 * Gathers hardware health data. GetBatteryReport reads capacities, charge state, cycle count and
 * chemistry through WMI. It falls back to parsing an HTML report written by powercfg only when
 * that WMI read failed outright. ReadReliabilityHistory keeps the newest Win32_ReliabilityRecords
 * and flags errors by source name. LaunchMemoryDiagnostic starts the Windows memory test. Failures
 * come back as Error text or an empty list, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace DiskCloner
{
    public sealed class BatteryReport
    {
        public bool HasBattery;
        public long DesignCapacity;
        public long FullCapacity;
        public long RemainingCapacity;
        public bool Charging;
        public bool OnAcPower;
        /// <summary>
        /// -1 means no cycle count could be read.
        /// </summary>
        public int CycleCount = -1;
        public string Chemistry = "";
        public string Manufacturer = "";
        public string Source = "";
        public string Error = "";

        /// <summary>
        /// Share of design capacity lost, rounded and clamped to 0..100. For example, design 50000
        /// and full 42000 leave 84 %, giving 16. An unknown design capacity gives 0.
        /// </summary>
        public int WearPercent
        {
            get
            {
                if (DesignCapacity <= 0) return 0;
                return Math.Max(0, Math.Min(100, 100 - (int)Math.Round(FullCapacity * 100.0 / DesignCapacity)));
            }
        }
        /// <summary>
        /// For example, remaining 21000 of a full 42000 gives 50; a zero full capacity gives 0.
        /// </summary>
        public int ChargePercent
        {
            get
            {
                if (FullCapacity <= 0) return 0;
                return Math.Max(0, Math.Min(100, (int)Math.Round(RemainingCapacity * 100.0 / FullCapacity)));
            }
        }
    }

    public sealed class ReliabilityEvent
    {
        public DateTime When;
        public bool IsError;
        public string Source = "";
        public string Message = "";
    }

    public static class PcCareHardware
    {
        public static BatteryReport GetBatteryReport()
        {
            // 1) WMI natif (instantané, ne dépend pas de l'écriture d'un fichier temporaire)
            var viaWmi = GetBatteryReportFromWmi();
            // Only a generic WMI failure, marked by the "Lecture WMI impossible" prefix, triggers
            // the fallback. "No battery" and "capacity not yet measured" reports are returned as
            // they are.
            if (!viaWmi.Error.StartsWith("Lecture WMI impossible")) return viaWmi;

            // 2) Plan B : rapport powercfg, plus lourd mais couvre plus de matériels
            var viaPowercfg = GetBatteryReportFromPowercfg();
            if (viaPowercfg.HasBattery) return viaPowercfg;
            // If powercfg finds no battery either, the caller gets the WMI report with its error.
            return viaWmi;
        }

        private static BatteryReport GetBatteryReportFromWmi()
        {
            var rep = new BatteryReport { Source = "wmi" };
            try
            {
                using (var ss = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, DesignedCapacity FROM BatteryStaticData"))
                {
                    // The break keeps only the first battery instance, here and in each later
                    // query.
                    foreach (ManagementObject o in ss.Get())
                    {
                        rep.DesignCapacity = Convert.ToInt64(o["DesignedCapacity"]);
                        rep.HasBattery = true;
                        break;
                    }
                }
                if (!rep.HasBattery)
                {
                    rep.Error = "Aucune batterie détectée par Windows (PC de bureau, ou batterie retirée/non reconnue).";
                    return rep;
                }

                // Unlike the queries after it, this one has no try of its own, so its errors go to
                // the outer catch.
                using (var fs = new ManagementObjectSearcher(@"root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                {
                    foreach (ManagementObject o in fs.Get())
                    {
                        rep.FullCapacity = Convert.ToInt64(o["FullChargedCapacity"]);
                        break;
                    }
                }

                // Charge state, cycle count and chemistry are optional. Each has its own empty
                // catch, so a missing class leaves those fields at their defaults.
                try
                {
                    using (var bs = new ManagementObjectSearcher(@"root\WMI", "SELECT RemainingCapacity, Charging, PowerOnline FROM BatteryStatus"))
                    {
                        foreach (ManagementObject o in bs.Get())
                        {
                            rep.RemainingCapacity = Convert.ToInt64(o["RemainingCapacity"]);
                            rep.Charging = Convert.ToBoolean(o["Charging"]);
                            rep.OnAcPower = Convert.ToBoolean(o["PowerOnline"]);
                            break;
                        }
                    }
                }
                catch { }

                try
                {
                    using (var cs = new ManagementObjectSearcher(@"root\WMI", "SELECT CycleCount FROM BatteryCycleCount"))
                    {
                        foreach (ManagementObject o in cs.Get())
                        {
                            rep.CycleCount = Convert.ToInt32(o["CycleCount"]);
                            break;
                        }
                    }
                }
                catch { }

                try
                {
                    // With no namespace given, this query runs against root\cimv2, where
                    // Win32_Battery lives. Manufacturer is filled from Name.
                    using (var ws = new ManagementObjectSearcher("SELECT Chemistry, Name FROM Win32_Battery"))
                    {
                        foreach (ManagementObject o in ws.Get())
                        {
                            rep.Manufacturer = Convert.ToString(o["Name"]) ?? "";
                            int chem = 0;
                            try { chem = Convert.ToInt32(o["Chemistry"]); } catch { }
                            rep.Chemistry = ChemistryName(chem);
                            break;
                        }
                    }
                }
                catch { }

                // HasBattery stays true; the message only says the full capacity is unknown, which
                // also makes ChargePercent 0.
                if (rep.FullCapacity <= 0)
                    rep.Error = "La batterie est détectée, mais Windows n'a pas encore mesuré sa capacité actuelle (réessayez après un cycle complet de charge/décharge).";
            }
            catch (ManagementException mex)
            {
                if (mex.ErrorCode == ManagementStatus.InvalidClass || mex.ErrorCode == ManagementStatus.NotFound)
                    rep.Error = "Aucune batterie détectée par Windows (PC de bureau, ou batterie retirée/non reconnue).";
                else
                    rep.Error = "Lecture WMI impossible : " + mex.Message;
            }
            catch (Exception ex)
            {
                rep.Error = "Lecture WMI impossible : " + ex.Message;
            }
            return rep;
        }

        private static string ChemistryName(int code)
        {
            // Only codes 3 to 8 are named; anything else, including the 0 left by an unreadable
            // property, gives an empty string.
            switch (code)
            {
                case 3: return "Plomb-acide";
                case 4: return "Nickel-cadmium";
                case 5: return "Nickel-hydrure métallique";
                case 6: return "Lithium-ion";
                case 7: return "Zinc-air";
                case 8: return "Lithium-polymère";
                default: return "";
            }
        }

        private static BatteryReport GetBatteryReportFromPowercfg()
        {
            var rep = new BatteryReport { Source = "powercfg" };
            // The GUID makes each run write to its own file name.
            string outFile = Path.Combine(Path.GetTempPath(), "dces_battery_" + Guid.NewGuid().ToString("N") + ".html");
            try
            {
                var psi = new ProcessStartInfo("powercfg.exe", "/batteryreport /output \"" + outFile + "\" /duration 7")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Waits at most 15 seconds; if powercfg has not finished, the file may not exist
                // and the "Aucun rapport" error follows.
                using (var p = Process.Start(psi)) { p.WaitForExit(15000); }

                if (!File.Exists(outFile))
                {
                    rep.Error = "Aucun rapport de batterie généré par Windows.";
                    return rep;
                }

                string html = File.ReadAllText(outFile);
                // Les cellules peuvent contenir un espace normal (1 234) ou insécable (\u00A0) comme séparateur de milliers.
                var matches = Regex.Matches(html, @"(?i)>\s*([\d\s\u00A0.,]{2,12}?)\s*mWh\s*<");
                var caps = new List<long>();
                foreach (Match m in matches)
                {
                    // All non-digits are stripped, so "52 000" and "52.000" both become 52000.
                    string digits = Regex.Replace(m.Groups[1].Value, @"[^\d]", "");
                    if (long.TryParse(digits, out long v) && v > 0) caps.Add(v);
                }

                // The first match is read as design capacity and the second as full-charge
                // capacity, so at least two are needed. Charge state stays unset and CycleCount
                // stays -1 on this path.
                if (caps.Count < 2)
                {
                    rep.Error = "Aucune batterie détectée par le rapport Windows (PC de bureau, ou batterie retirée).";
                    return rep;
                }
                rep.HasBattery = true;
                rep.DesignCapacity = caps[0];
                rep.FullCapacity = caps[1];
            }
            catch (Exception ex)
            {
                rep.Error = ex.Message;
            }
            finally
            {
                // The temporary report is deleted whatever the outcome; a failed delete is
                // ignored.
                try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
            }
            return rep;
        }

        public static List<ReliabilityEvent> ReadReliabilityHistory(int max)
        {
            var list = new List<ReliabilityEvent>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_ReliabilityRecords"))
                {
                    var all = new List<ManagementObject>();
                    // Every record is loaded before sorting, because the newest can only be chosen
                    // once all have been seen.
                    foreach (ManagementObject o in s.Get()) all.Add(o);
                    foreach (var o in all.OrderByDescending(x =>
                    {
                        // Records with an unreadable time sort as MinValue, which puts them last.
                        try { return ManagementDateTimeConverter.ToDateTime(Convert.ToString(x["TimeGenerated"])); }
                        catch { return DateTime.MinValue; }
                    }).Take(max))
                    {
                        try
                        {
                            // A time that fails to parse throws here, and the inner catch drops
                            // only that record.
                            DateTime when = ManagementDateTimeConverter.ToDateTime(Convert.ToString(o["TimeGenerated"]));
                            ushort evId = 0;
                            try { evId = Convert.ToUInt16(o["EventIdentifier"]); } catch { }
                            string srcName = Convert.ToString(o["SourceName"]) ?? "";
                            string msg = Convert.ToString(o["Message"]) ?? "";
                            // Messages longer than 220 characters are cut to 220 plus an ellipsis.
                            if (msg.Length > 220) msg = msg.Substring(0, 220) + "…";
                            // A record counts as an error when its source name contains "Error",
                            // "BlueScreen" or "AppCrash", ignoring case.
                            bool isError = srcName.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0
                                        || srcName.IndexOf("BlueScreen", StringComparison.OrdinalIgnoreCase) >= 0
                                        || srcName.IndexOf("AppCrash", StringComparison.OrdinalIgnoreCase) >= 0;
                            list.Add(new ReliabilityEvent { When = when, Source = srcName, Message = msg, IsError = isError });
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return list;
        }

        public static void LaunchMemoryDiagnostic()
        {
            // Any failure to start the tool is swallowed.
            try { Process.Start("mdsched.exe"); } catch { }
        }
    }
}
