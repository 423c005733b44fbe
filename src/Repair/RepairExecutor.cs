using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DiskCloner.Repair
{
    /// <summary>
    /// Écrit les réparations choisies sur la copie : chaque plage est d'abord
    /// sauvegardée dans le journal d'annulation, puis écrite, puis relue et comparée.
    /// La première action en échec arrête la suite.
    /// </summary>
    public static class RepairExecutor
    {
        static bool Same(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        static int SectorsOf(int bytes, int ss) { return (bytes + ss - 1) / ss; }

        public static List<RepairItemResult> Apply(List<RepairAction> actions, IRepairDisk disk,
            UndoJournal journal, Action<int, int, string> progress, CancellationToken cancel)
        {
            var results = new List<RepairItemResult>();
            for (int i = 0; i < actions.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                RepairAction act = actions[i];
                if (progress != null) progress(i, actions.Count, act.Title);
                var res = new RepairItemResult { ActionId = act.Id, Title = act.Title };
                try
                {
                    foreach (RepairWrite w in act.Writes)
                    {
                        var before = new byte[w.Data.Length];
                        if (!disk.TryRead(w.Offset, before, before.Length))
                            throw new IOException("lecture impossible avant écriture (" + w.Why + ")");
                        journal.Record(w.Offset, before);
                        disk.Write(w.Offset, w.Data, w.Data.Length);
                        disk.Flush();
                        var back = new byte[w.Data.Length];
                        if (!disk.TryRead(w.Offset, back, back.Length) || !Same(back, w.Data))
                            throw new IOException("la relecture ne rend pas ce qui a été écrit (" + w.Why + ")");
                        res.Sectors += SectorsOf(w.Data.Length, disk.SectorSize);
                    }
                    res.Ok = true;
                    res.Text = res.Sectors + " secteur(s) écrit(s), relu(s) et identique(s).";
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                    res.Ok = false;
                    res.Text = "Échec : " + ex.Message + ".";
                }
                res.Time = DateTime.Now;
                results.Add(res);
                if (!res.Ok) break;
            }
            return results;
        }

        /// <summary>
        /// Remet les octets sauvegardés par le journal, du plus récent au plus ancien,
        /// puis relit chaque plage. Faux avec la raison dans <paramref name="why"/>.
        /// </summary>
        public static bool Undo(string path, string key, IRepairDisk disk, out int sectors, out string why)
        {
            sectors = 0;
            why = "";
            string owner;
            List<UndoJournal.Entry> entries;
            try { entries = UndoJournal.ReadAll(path, out owner); }
            catch (Exception ex)
            {
                if (!(ex is IOException) && !(ex is InvalidOperationException) && !(ex is UnauthorizedAccessException)) throw;
                why = "Journal d'annulation illisible : " + ex.Message;
                return false;
            }
            if (owner != key) { why = "Ce journal appartient à une autre copie."; return false; }
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                UndoJournal.Entry e = entries[i];
                try
                {
                    disk.Write(e.Offset, e.Data, e.Data.Length);
                    disk.Flush();
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException)) throw;
                    why = "Écriture refusée au secteur " + e.Offset / disk.SectorSize + " : " + ex.Message; return false;
                }
                var back = new byte[e.Data.Length];
                if (!disk.TryRead(e.Offset, back, back.Length) || !Same(back, e.Data))
                { why = "La relecture du secteur " + e.Offset / disk.SectorSize + " ne correspond pas au journal."; return false; }
                sectors += SectorsOf(e.Data.Length, disk.SectorSize);
            }
            return true;
        }
    }
}
