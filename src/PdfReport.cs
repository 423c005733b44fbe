using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Petit générateur de rapports PDF 1.4 : texte en Helvetica (encodage WinAnsi, pour
    /// les accents français), bandeau d'en-tête, titres, paires clé/valeur, constats
    /// colorés, tableaux, pied de page numéroté. Mise en page A4, sauts de page automatiques.
    /// </summary>
    public sealed class PdfReport
    {
        const double PageW = 595.28, PageH = 841.89, Left = 48, Right = 48, Top = 48, Bottom = 60;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Encoding Win1252 = Encoding.GetEncoding(1252);

        // Largeurs Helvetica et Helvetica-Bold (1/1000 em) des caractères 32 à 126.
        static readonly int[] WReg = {
            278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,
            278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,722,778,667,778,722,667,
            611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,556,278,556,556,222,222,500,222,833,
            556,556,556,556,333,500,278,556,500,722,500,500,500,334,260,334,584 };
        static readonly int[] WBold = {
            278,333,474,556,556,889,722,238,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,556,556,556,
            333,333,584,584,584,611,975,722,722,722,722,667,611,778,722,278,556,722,611,833,722,778,667,778,722,667,
            611,722,667,944,667,667,611,333,278,333,584,556,333,556,611,556,611,556,333,611,611,278,278,556,278,889,
            611,611,611,611,389,556,333,611,556,778,556,556,500,389,280,389,584 };

        readonly List<StringBuilder> _pages = new List<StringBuilder>();
        StringBuilder _page;
        double _y;
        string _footer = "";

        public PdfReport() { NewPage(); }

        void NewPage()
        {
            _page = new StringBuilder();
            _pages.Add(_page);
            _y = PageH - Top;
        }

        void Need(double h)
        {
            if (_y - h < Bottom) NewPage();
        }

        static string N(double v) { return v.ToString("0.##", Inv); }

        static double Width(string s, double size, bool bold)
        {
            double w = 0;
            foreach (char c0 in s)
            {
                char c = c0;
                if (c > 126)
                {
                    string d = c.ToString().Normalize(NormalizationForm.FormD);
                    c = d[0] < 127 ? d[0] : c;
                }
                w += c >= 32 && c <= 126 ? (bold ? WBold : WReg)[c - 32] : (c == '—' || c == '…' ? 1000 : 556);
            }
            return w * size / 1000.0;
        }

        static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (byte b in Win1252.GetBytes(s ?? ""))
            {
                if (b == '(' || b == ')' || b == '\\') sb.Append('\\').Append((char)b);
                else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
                else sb.Append((char)b);
            }
            return sb.ToString();
        }

        void Text(double x, double y, string s, double size, bool bold, double r, double g, double b)
        {
            _page.Append("BT ").Append(N(r)).Append(' ').Append(N(g)).Append(' ').Append(N(b)).Append(" rg /")
                 .Append(bold ? "F2 " : "F1 ").Append(N(size)).Append(" Tf ").Append(N(x)).Append(' ').Append(N(y))
                 .Append(" Td (").Append(Escape(s)).Append(") Tj ET\n");
        }

        void Rect(double x, double y, double w, double h, double r, double g, double b)
        {
            _page.Append(N(r)).Append(' ').Append(N(g)).Append(' ').Append(N(b)).Append(" rg ")
                 .Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re f\n");
        }

        static List<string> Wrap(string text, double size, bool bold, double width)
        {
            var lines = new List<string>();
            foreach (string para in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string tryLine = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Width(tryLine, size, bold) > width) { lines.Add(line); line = word; }
                    else line = tryLine;
                }
                lines.Add(line);
            }
            return lines;
        }

        static string Fit(string s, double size, bool bold, double width)
        {
            s = s ?? "";
            if (Width(s, size, bold) <= width) return s;
            while (s.Length > 0 && Width(s + "...", size, bold) > width) s = s.Substring(0, s.Length - 1);
            return s + "...";
        }

        double Lines(double x, string text, double size, bool bold, double width, double r, double g, double b)
        {
            double lead = size * 1.3;
            foreach (string l in Wrap(text, size, bold, width))
            {
                Need(lead);
                _y -= lead;
                Text(x, _y + size * 0.25, l, size, bold, r, g, b);
            }
            return lead;
        }

        /// <summary>Bandeau bleu en haut de la page : titre et sous-titre en blanc.</summary>
        public void HeaderBar(string title, string subtitle)
        {
            Rect(0, PageH - 78, PageW, 78, 0.11, 0.36, 0.85);
            Text(Left, PageH - 40, title, 18, true, 1, 1, 1);
            Text(Left, PageH - 60, subtitle, 9, false, 0.88, 0.92, 1);
            _y = PageH - 78 - 14;
        }

        public void Heading(string text)
        {
            Need(40);
            _y -= 24;
            Text(Left, _y, text, 12.5, true, 0.08, 0.13, 0.24);
            _y -= 6;
            Rect(Left, _y, PageW - Left - Right, 0.8, 0.86, 0.89, 0.93);
            _y -= 4;
        }

        public void KeyValue(string key, string value)
        {
            const double keyW = 150, size = 9.5;
            List<string> lines = Wrap(value, size, false, PageW - Left - Right - keyW);
            double lead = size * 1.35;
            Need(lead);
            for (int i = 0; i < lines.Count; i++)
            {
                Need(lead);
                _y -= lead;
                if (i == 0) Text(Left, _y + 2, Fit(key, size, true, keyW - 8), size, true, 0.36, 0.42, 0.52);
                Text(Left + keyW, _y + 2, lines[i], size, false, 0.08, 0.13, 0.24);
            }
        }

        public void Paragraph(string text, double size, bool bold, double r, double g, double b)
        {
            _y -= 2;
            Lines(Left, text, size, bold, PageW - Left - Right, r, g, b);
        }

        /// <summary>Un constat : barre de couleur à gauche, intitulé, détail et étiquette à droite.</summary>
        public void Finding(double r, double g, double b, string title, string detail, string tag)
        {
            double width = PageW - Left - Right - 14;
            double tagW = string.IsNullOrEmpty(tag) ? 0 : Width(tag, 9, true) + 10;
            Need(30);
            _y -= 6;
            double top = _y;
            StringBuilder startPage = _page;
            Lines(Left + 10, title, 10, true, width - tagW, 0.08, 0.13, 0.24);
            if (tagW > 0 && _page == startPage) Text(PageW - Right - tagW + 10, _y + 2.5, tag, 9, true, r, g, b);
            if (!string.IsNullOrEmpty(detail)) Lines(Left + 10, detail, 9, false, width, 0.36, 0.42, 0.52);
            if (_page == startPage) Rect(Left, _y - 2, 3.5, top - _y + 2, r, g, b);
            _y -= 2;
        }

        /// <summary>Tableau à colonnes fixes (largeurs en points) ; l'en-tête est répété à chaque page.</summary>
        public void Table(string[] headers, List<string[]> rows, double[] widths)
        {
            const double size = 8.5, rowH = 14;
            Action header = delegate
            {
                _y -= rowH;
                Rect(Left, _y, Sum(widths), rowH, 0.93, 0.95, 0.97);
                double x = Left;
                for (int i = 0; i < headers.Length; i++)
                {
                    Text(x + 3, _y + 4, Fit(headers[i], size, true, widths[i] - 6), size, true, 0.36, 0.42, 0.52);
                    x += widths[i];
                }
            };
            Need(rowH * 3);
            _y -= 4;
            header();
            int n = 0;
            foreach (string[] row in rows)
            {
                if (_y - rowH < Bottom) { NewPage(); header(); }
                _y -= rowH;
                if (n++ % 2 == 1) Rect(Left, _y, Sum(widths), rowH, 0.97, 0.98, 0.99);
                double x = Left;
                for (int i = 0; i < widths.Length && i < row.Length; i++)
                {
                    Text(x + 3, _y + 4, Fit(row[i], size, false, widths[i] - 6), size, false, 0.08, 0.13, 0.24);
                    x += widths[i];
                }
            }
        }

        static double Sum(double[] v) { double s = 0; foreach (double x in v) s += x; return s; }

        public void Space(double points) { _y -= points; }

        /// <summary>Pied de page, posé sur chaque page avec son numéro.</summary>
        public void Footer(string text) { _footer = text ?? ""; }

        public byte[] ToBytes()
        {
            var offsets = new List<int>();
            var sb = new StringBuilder("%PDF-1.4\n");
            Action<string> obj = delegate (string body)
            {
                offsets.Add(sb.Length);
                sb.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n");
            };
            int count = _pages.Count;
            var kids = new StringBuilder();
            for (int i = 0; i < count; i++) kids.Append(5 + 2 * i).Append(" 0 R ");
            obj("<< /Type /Catalog /Pages 2 0 R >>");
            obj("<< /Type /Pages /Kids [" + kids + "] /Count " + count + " >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < count; i++)
            {
                _page = _pages[i];
                Rect(Left, Bottom - 22, PageW - Left - Right, 0.6, 0.86, 0.89, 0.93);
                Text(Left, Bottom - 36, _footer, 8, false, 0.54, 0.59, 0.68);
                string num = "Page " + (i + 1) + " / " + count;
                Text(PageW - Right - Width(num, 8, false), Bottom - 36, num, 8, false, 0.54, 0.59, 0.68);
                string content = _pages[i].ToString();
                obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(PageW) + " " + N(PageH) + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + 2 * i) + " 0 R >>");
                obj("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream");
            }
            int xref = sb.Length;
            sb.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) sb.Append(o.ToString("D10", Inv)).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }
    }
}
