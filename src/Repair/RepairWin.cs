using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DiskCloner.Diag;

namespace DiskCloner.Repair
{
    /// <summary>
    /// Windows side of the copy repair: drive letters for the copy's
    /// partitions and the Windows disk check (chkdsk.exe) on them.
    /// </summary>
    internal static class RepairWin
    {
        /// <summary>
        /// The drive letter of the partition at <paramref name="offset"/> on
        /// disk <paramref name="d"/>; when it has none, a free letter is
        /// assigned through diskpart. Empty with a reason in <paramref name="why"/>
        /// on failure.
        /// </summary>
        public static string LetterFor(DiskInfo d, long offset, out string why)
        {
            why = "";
            var parts = PartitionService.GetPartitions(d.Number, d.Size);
            PartitionInfo p = null;
            // The partition is matched on its exact starting offset, and unallocated entries are
            // skipped.
            foreach (var q in parts) if (!q.IsUnallocated && q.Offset == (ulong)offset) { p = q; break; }
            if (p == null) { why = "Windows ne voit pas cette partition (la table a-t-elle été relue ?)."; return ""; }
            // An existing letter is reused without calling diskpart.
            if (p.DriveLetter.Length > 0) return p.DriveLetter;
            char l = FindFreeLetter();
            if (l == 0) { why = "Aucune lettre de lecteur libre."; return ""; }
            int code; string outl;
            bool ok = DiagFixer.RunDiskpart("select disk " + d.Number + "\r\nselect partition " + p.PartitionNumber + "\r\nassign letter=" + l + "\r\n", out code, out outl);
            // A run that did not start and a run with a non-zero exit code are both reported as
            // failure.
            if (!ok || code != 0) { why = "Impossible d'attribuer une lettre (diskpart code " + code + ")."; return ""; }
            return l.ToString();
        }

        internal static char FindFreeLetter()
        {
            var used = new HashSet<char>();
            foreach (var s in Directory.GetLogicalDrives()) if (s.Length > 0) used.Add(char.ToUpperInvariant(s[0]));
            // Letters are searched from Z down to E, so A to D are never assigned. '\0' means
            // every letter in that range is taken.
            for (char c = 'Z'; c >= 'E'; c--) if (!used.Contains(c)) return c;
            return '\0';
        }

        /// <summary>
        /// Runs chkdsk on <paramref name="letter"/> (with /f /x when
        /// <paramref name="fix"/>) and passes each output line to
        /// <paramref name="onLine"/> with its percentage, or -1 when it has none.
        /// Progress lines stay out of the captured output. A read-only check can
        /// be cancelled; a fixing pass is left to finish.
        /// </summary>
        public static ChkdskRun RunChkdsk(string letter, string partitionName, bool fix,
                                          Action<string, int> onLine, CancellationToken cancel)
        {
            var run = new ChkdskRun { Partition = partitionName + " (" + letter + ":)", Fix = fix };
            var sb = new StringBuilder();
            try
            {
                // /f fixes errors and /x dismounts the volume first.
                string a = letter + ":" + (fix ? " /f /x" : "");
                var psi = new ProcessStartInfo("chkdsk.exe", a)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                    // chkdsk stalls on a confirmation prompt when it expects line
                    // input; close stdin so a prompt can only end the process
                    // instead of hanging the console.
                    , RedirectStandardInput = true
                };
                // Decode what cmd.exe would: the OEM console codepage — French
                // accents arrive as those bytes.
                try { psi.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
                Process p = Process.Start(psi);
                using (p)
                {
                    try { p.StandardInput.Close(); } catch (IOException) { }
                    var line = new StringBuilder();
                    // stderr arrives on another thread into the same builder, so every append
                    // locks sb.
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                    p.BeginErrorReadLine();
                    Action<string> handle = l =>
                    {
                        if (l.Length == 0) return;
                        int pct = -1;
                        // A line like "45 %", "12 percent" or "80 pour cent" is progress: it is
                        // reported with its value and kept out of the output. A value over 100
                        // makes it an ordinary line.
                        var m = Regex.Match(l, @"(\d{1,3})\s*(%|percent|pour cent)", RegexOptions.IgnoreCase);
                        int v;
                        if (m.Success && int.TryParse(m.Groups[1].Value, out v) && v >= 0 && v <= 100) pct = v;
                        if (pct < 0) lock (sb) sb.AppendLine(l);
                        if (onLine != null) onLine(l, pct);
                    };
                    var reader = p.StandardOutput;
                    int ch;
                    // Reading char by char lets a bare \r end a line, so text rewritten in place
                    // arrives line by line. The empty line between \r and \n is dropped by handle.
                    while ((ch = reader.Read()) >= 0)
                    {
                        // Cancellation is only seen when the next character arrives, and it never
                        // applies to a fixing pass.
                        if (cancel.IsCancellationRequested && !fix)
                        {
                            try { p.Kill(); } catch (InvalidOperationException) { }
                            run.Output = sb.ToString() + "\n[Arrêté à la demande : aucun changement.]";
                            // -1 marks a cancelled check and -2 a failure to run, so neither can
                            // be mistaken for a chkdsk exit code.
                            run.ExitCode = -1;
                            return run;
                        }
                        if (ch == '\r' || ch == '\n') { handle(line.ToString().Trim()); line.Length = 0; }
                        else line.Append((char)ch);
                    }
                    // This flushes a final line that had no line break.
                    handle(line.ToString().Trim());
                    p.WaitForExit();
                    run.ExitCode = p.ExitCode;
                }
            }
            catch (Win32Exception wx) { run.ExitCode = -2; sb.AppendLine("chkdsk n'a pas pu démarrer : " + wx.Message); }
            catch (InvalidOperationException ie) { run.ExitCode = -2; sb.AppendLine("chkdsk a échoué : " + ie.Message); }
            run.Output = sb.ToString();
            run.Time = DateTime.Now;
            return run;
        }
    }
}
