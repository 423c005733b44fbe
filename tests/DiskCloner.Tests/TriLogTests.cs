using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DiskCloner.Tri;
using Xunit;

namespace DiskCloner.Tests
{
    public class TriLogTests
    {
        [Fact]
        public void DayFileRoundTripsAndCountsCategories()
        {
            var day = new DateTime(2026, 3, 14, 9, 5, 7);
            var entries = new List<TriLogEntry>
            {
                new TriLogEntry { Time = day, Device = "WD; Elements", Adapter = "JMS578", BreakLevel = 3, Category = "pont USB", Verdict = "Changer\r\nd'adaptateur", Level = "warn" },
                new TriLogEntry { Time = day.AddMinutes(20), Device = "Seagate", BreakLevel = 0, Category = "aucun défaut", Verdict = "OK", Level = "ok" },
                new TriLogEntry { Time = day.AddMinutes(40), Device = "Toshiba", BreakLevel = 1, Category = "pont USB", Verdict = "Laboratoire (claquement)", Noise = "claque", Level = "bad" }
            };
            string path = Path.Combine(Path.GetTempPath(), "tri-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // Comme la station : en-tête à la création, puis une ligne par disque.
                foreach (TriLogEntry e in entries)
                {
                    bool fresh = !File.Exists(path);
                    File.AppendAllText(path, (fresh ? TriLog.CsvHeader + "\r\n" : "") + TriLog.CsvLine(e) + "\r\n", new UTF8Encoding(true));
                }
                List<TriLogEntry> back = File.ReadAllLines(path, Encoding.UTF8).Select(TriLog.ParseLine).Where(x => x != null).ToList();
                Assert.Equal(3, back.Count);
                Assert.Equal("WD, Elements", back[0].Device);
                Assert.Equal("Changer  d'adaptateur", back[0].Verdict);
                Assert.Equal(day, back[0].Time);
                Assert.Equal(3, back[0].BreakLevel);
                Assert.Equal("claque", back[2].Noise);
                Assert.Equal("bad", back[2].Level);

                List<KeyValuePair<string, int>> stats = TriLog.Stats(back);
                Assert.Equal(new[] { "aucun défaut", "pont USB" }, stats.Select(s => s.Key));
                Assert.Equal(2, stats[1].Value);
            }
            finally { File.Delete(path); }
        }
    }
}
