using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DiskCloner
{
    /// <summary>
    /// Lance une commande sous le compte SYSTÈME par une tâche planifiée éphémère (schtasks) :
    /// repli de reg.exe quand le jeton du processus n'a pas le privilège de charger une ruche.
    /// </summary>
    public static class SystemTask
    {
        public static bool Run(string exe, string args, int timeoutMs, out int code, out string output)
        {
            code = -1; output = "";
            string id = "ES-System-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES");
            string cmd = Path.Combine(dir, id + ".cmd");
            string outFile = Path.Combine(dir, id + ".out");
            string rcFile = Path.Combine(dir, id + ".rc");
            int c; string o;
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(cmd, "@echo off\r\n\"" + exe + "\" " + args + " > \"" + outFile + "\" 2>&1\r\n"
                    + "echo %errorlevel% > \"" + rcFile + ".tmp\"\r\nmove /y \"" + rcFile + ".tmp\" \"" + rcFile + "\" > nul\r\n", Encoding.Default);
                if (!BootRepair.RunTool("schtasks.exe", "/Create /TN \"" + id + "\" /TR \"\\\"" + cmd + "\\\"\" /SC ONCE /ST 00:00 /RU SYSTEM /RL HIGHEST /F", 30000, out c, out o) || c != 0)
                    return false;
                if (!BootRepair.RunTool("schtasks.exe", "/Run /TN \"" + id + "\"", 30000, out c, out o) || c != 0)
                    return false;
                DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (!File.Exists(rcFile))
                {
                    if (DateTime.UtcNow > end) return false;
                    Thread.Sleep(250);
                }
                code = int.Parse(File.ReadAllText(rcFile).Trim());
                output = File.Exists(outFile) ? File.ReadAllText(outFile, Encoding.Default) : "";
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (FormatException) { return false; }
            finally
            {
                BootRepair.RunTool("schtasks.exe", "/Delete /TN \"" + id + "\" /F", 30000, out c, out o);
                foreach (string f in new[] { cmd, outFile, rcFile, rcFile + ".tmp" })
                    try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
