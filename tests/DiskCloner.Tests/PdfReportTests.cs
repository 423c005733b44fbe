using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DiskCloner.Tests
{
    public class PdfReportTests
    {
        [Fact]
        public void ReportIsAValidPdfWithWinAnsiAccentsAndPages()
        {
            var r = new PdfReport();
            r.HeaderBar("Rapport de santé du disque", "généré le 14/03/2026");
            r.Heading("Résumé");
            r.KeyValue("Température", "41 °C");
            r.Finding(0.69, 0.09, 0.18, "Secteurs réattribués : 120", "Le disque (C:) a remplacé des secteurs \\ défectueux.", "-20 pts");
            var rows = new List<string[]>();
            for (int i = 0; i < 120; i++) rows.Add(new[] { i.ToString(), "Attribut " + i });
            r.Table(new[] { "N°", "Attribut" }, rows, new double[] { 40, 200 });
            r.Footer("Disk Cloner");
            string pdf = Encoding.GetEncoding(28591).GetString(r.ToBytes());

            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Encoding /WinAnsiEncoding", pdf);
            Assert.Contains("(R\\351sum\\351)", pdf);                      // é en WinAnsi
            Assert.Contains("(Le disque \\(C:\\) a remplac\\351", pdf);
            Assert.Contains("secteurs \\\\ d\\351fectueux.", pdf);
            Assert.Contains("/Count 3", pdf);                                // le tableau déborde sur 3 pages
            Assert.Contains("(Page 3 / 3) Tj", pdf);

            // Chaque entrée de la table xref désigne bien son objet.
            int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
            Assert.StartsWith("xref", pdf.Substring(xref));
            MatchCollection offs = Regex.Matches(pdf.Substring(xref), @"(\d{10}) 00000 n");
            for (int i = 0; i < offs.Count; i++)
                Assert.StartsWith((i + 1) + " 0 obj", pdf.Substring(int.Parse(offs[i].Groups[1].Value)));
        }
    }
}
