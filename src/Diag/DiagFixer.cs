/*
 * Applies one chosen correction to a disk or device after refusing protected disks. Apply
 * dispatches on the finding's FixKind to one of these: a service call, a WMI SetAttributes with a
 * diskpart fallback, a diskpart script that sets a new disk id, or a pnputil restart or enable.
 * Every path returns a DiagFixOutcome whose Text names the action and, on failure, the reason.
 * Exceptions of the listed system kinds become such text, others propagate. RunDiskpart and Run
 * are the shared process helpers, each bounded by a timeout.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DiskCloner.Recovery;

namespace DiskCloner.Diag
{
    /// <summary>
    /// Ok stays false unless a correction reports success; Apply sets Text on every path.
    /// </summary>
    public sealed class DiagFixOutcome
    {
        public bool Ok;
        public string Text = "";
    }

    /// <summary>
    /// Application humble, jamais automatique, d'une correction locale :
    /// mise en ligne, levee de la lecture seule, nouvelle signature,
    /// redemarrage/reactivation PnP. Refusee sur disque systeme. Aucun
    /// formatage, aucune reparation de partition ni de systeme de fichiers.
    /// </summary>
    public static class DiagFixer
    {
        const string StorageNs = @"root\Microsoft\Windows\Storage";

        public static DiagFixOutcome Apply(DiagFinding f, DiagFacts d)
        {
            DiagFixOutcome o = new DiagFixOutcome();
            // Checked before the switch, so no kind of correction, device restarts included, runs
            // against a protected disk.
            if (d.IsProtected) { o.Text = "Refusé : disque système, aucune modification autorisée."; return o; }
            try
            {
                // FixKind is compared exactly and case-sensitively; an unknown kind fails with its
                // name in Text and nothing is run.
                switch (f.FixKind)
                {
                    case "online":
                        DiskService.SetOffline(d.Number, false);
                        o.Ok = true; o.Text = "Mise en ligne du disque " + d.Number;
                        break;
                    case "readonly":
                        o.Ok = ClearReadOnly(d.Number, out o.Text);
                        break;
                    case "newsignature":
                        o.Ok = NewSignature(d, out o.Text);
                        break;
                    case "restartdevice":
                        o.Ok = Pnp("/restart-device", f.FixTarget, "Redémarrage du périphérique", out o.Text);
                        break;
                    case "enabledevice":
                        o.Ok = Pnp("/enable-device", f.FixTarget, "Réactivation du périphérique", out o.Text);
                        break;
                    default:
                        o.Text = "Correction inconnue : " + f.FixKind; break;
                }
            }
            catch (Exception ex)
            {
                // Failure text is rebuilt from Title; kinds without a case there, such as
                // enabledevice, appear as Correction.
                if (!(ex is System.Management.ManagementException) && !(ex is InvalidOperationException)
                    && !(ex is System.ComponentModel.Win32Exception) && !(ex is IOException)
                    && !(ex is UnauthorizedAccessException)) throw;
                o.Ok = false; o.Text = Title(f.FixKind, d) + " : " + ex.Message;
            }
            return o;
        }

        static string Title(string kind, DiagFacts d)
        {
            switch (kind)
            {
                case "online": return "Mise en ligne du disque " + d.Number;
                case "readonly": return "Levée de la lecture seule du disque " + d.Number;
                case "newsignature": return "Nouvelle signature du disque " + d.Number;
                case "restartdevice": return "Redémarrage du périphérique";
                default: return "Correction";
            }
        }

        static bool ClearReadOnly(uint number, out string text)
        {
            text = "Levée de la lecture seule du disque " + number;
            // Number is a uint, so only digits are inserted into the query.
            using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(StorageNs,
                "SELECT * FROM MSFT_Disk WHERE Number=" + number))
            using (System.Management.ManagementObjectCollection col = s.Get())
            {
                foreach (System.Management.ManagementBaseObject bo in col)
                {
                    using (System.Management.ManagementObject mo = (System.Management.ManagementObject)bo)
                    {
                        try
                        {
                            using (System.Management.ManagementBaseObject inParams = mo.GetMethodParameters("SetAttributes"))
                            {
                                // SetAttributes is called only when its input parameters include
                                // IsReadOnly. When that parameter is missing, when ReturnValue is
                                // nonzero or when WMI throws, the method falls back to diskpart. A
                                // missing output object counts as ReturnValue 0, that is, success.
                                bool has = false;
                                foreach (System.Management.PropertyData p in inParams.Properties)
                                    if (p.Name == "IsReadOnly") has = true;
                                if (has)
                                {
                                    inParams["IsReadOnly"] = false;
                                    using (System.Management.ManagementBaseObject outParams = mo.InvokeMethod("SetAttributes", inParams, null))
                                    {
                                        uint rv = outParams != null ? Convert.ToUInt32(outParams["ReturnValue"]) : 0;
                                        if (rv == 0) return true;
                                    }
                                }
                            }
                        }
                        catch (System.Management.ManagementException) { }
                    }
                }
            }
            int code; string outp;
            // Fallback: a launch failure or a nonzero exit code fails the fix and reports the
            // code, which stays -1 when diskpart never ran.
            bool ok = RunDiskpart("select disk " + number + "\r\nattributes disk clear readonly\r\n", out code, out outp);
            if (!ok || code != 0) { text += " : diskpart a échoué (code " + code + ")"; return false; }
            return true;
        }

        static bool NewSignature(DiagFacts d, out string text)
        {
            text = "Nouvelle signature du disque " + d.Number;
            string id;
            // PartitionStyle 2 gets a braced GUID. Any other style gets a random nonzero value as
            // eight hex digits, so 439041101 gives 1a2b3c4d.
            if (d.PartitionStyle == 2)
                id = "{" + Guid.NewGuid().ToString("D") + "}";
            else
            {
                // Next(1, int.MaxValue) returns values from 1 to int.MaxValue - 1, so the top bit
                // of the id is never set.
                Random rnd = new Random(Environment.TickCount * 31 + (int)d.Number);
                uint v = 0;
                while (v == 0) v = (uint)rnd.Next(1, int.MaxValue);
                id = v.ToString("x8", CultureInfo.InvariantCulture);
            }
            // After setting the id, the script brings the disk online and clears read-only; noerr
            // keeps a failure on either of those two lines from stopping the script.
            string script = "select disk " + d.Number + "\r\n"
                            + "uniqueid disk id=" + id + "\r\n"
                            + "online disk noerr\r\n"
                            + "attributes disk clear readonly noerr\r\n";
            int code; string outp;
            bool ok = RunDiskpart(script, out code, out outp);
            if (!ok || code != 0) { text += " : diskpart a échoué (code " + code + ")"; return false; }
            text += " (nouvel identifiant " + id + ")";
            return true;
        }

        internal static bool Pnp(string verb, string instanceId, string label, out string text)
        {
            text = label + " " + instanceId;
            // The id is wrapped in double quotes on the command line, so an id containing one is
            // refused instead of passed on.
            if (string.IsNullOrEmpty(instanceId)) { text += " : identifiant manquant"; return false; }
            if (instanceId.IndexOf('"') >= 0) { text += " : identifiant invalide"; return false; }
            int code; string outp;
            // pnputil gets 60 s. A timeout or launch failure gives a different message from a
            // nonzero exit code.
            bool ok = Run("pnputil.exe", verb + " \"" + instanceId + "\"", 60000, out code, out outp);
            if (!ok) { text += " : pnputil introuvable ou sans réponse"; return false; }
            if (code != 0) { text += " : pnputil a échoué (code " + code + ")"; return false; }
            return true;
        }

        internal static bool RunDiskpart(string script, out int code, out string output)
        {
            code = -1; output = "";
            // A unique temp name per call keeps concurrent runs from sharing a script file. It is
            // written as ASCII and deleted in finally whether or not diskpart ran, with delete
            // errors ignored.
            string path = Path.Combine(Path.GetTempPath(), "dces_diag_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                File.WriteAllText(path, script, Encoding.ASCII);
                // diskpart gets 90 s; on timeout Run returns false and code stays -1.
                return Run("diskpart.exe", "/s \"" + path + "\"", 90000, out code, out output);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }

        internal static bool Run(string exe, string args, int timeoutMs, out int exitCode, out string output)
        {
            exitCode = -1; output = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process pr = Process.Start(psi))
                {
                    StringBuilder sb = new StringBuilder();
                    // Both streams go into one builder, and the handlers run on other threads,
                    // hence the lock.
                    pr.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    pr.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    pr.BeginOutputReadLine();
                    pr.BeginErrorReadLine();
                    // On timeout the process is killed, ignoring one that already exited, and the
                    // call fails with exitCode -1 and empty output.
                    if (!pr.WaitForExit(timeoutMs))
                    {
                        try { pr.Kill(); } catch (InvalidOperationException) { }
                        return false;
                    }
                    // The second, untimed wait lets the asynchronous readers deliver their last
                    // lines before the output is read.
                    pr.WaitForExit();
                    exitCode = pr.ExitCode;
                    lock (sb) { output = sb.ToString(); }
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
