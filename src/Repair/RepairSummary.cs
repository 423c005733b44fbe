/*
 * Holds the outcome of one repair of the copy in public fields that the caller fills in, then
 * derives counts and a verdict from them and renders that in two forms. Confirmed, Failed and
 * Sectors are recomputed from Results on every read. Level, Title and Detail build on those
 * counts, and Undone outranks everything else. ToText writes a plain log. ToHtml first calls Css,
 * which opens the document, head and body, and the end of ToHtml closes them. Both exports only
 * read the fields, so either can be called any number of times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DiskCloner.Repair
{
    /// <summary>
    /// What a repair of the copy did: the findings before, each action with
    /// its outcome, the Windows checks that ran and the undo journal. Exported
    /// as plain text and as a printable HTML sheet.
    /// </summary>
    public sealed class RepairSummary
    {
        /// <summary>
        /// Started stamps both exports. The text header uses an invariant yyyy-MM-dd HH:mm date;
        /// the HTML uses a yyyyMMdd-HHmm report number plus a fr-CA long date.
        /// </summary>
        public DateTime Started = DateTime.Now;
        public DateTime Ended = DateTime.Now;
        /// <summary>
        /// When Machine is empty, the text header drops the " · " separator, but the HTML still
        /// prints an empty "Poste :" line.
        /// </summary>
        public string Machine = "";
        /// <summary>
        /// Disk may be null. The text export then skips the COPIE line, and the HTML title falls
        /// back to "Copie" with an empty subtitle.
        /// </summary>
        public DiskInfo Disk;
        /// <summary>
        /// When Before is null, the text export has no CONSTATS section, but the HTML still writes
        /// its heading and an empty table.
        /// </summary>
        public RepairReport Before;
        /// <summary>
        /// Each result counts toward either Confirmed or Failed by its Ok flag. List order becomes
        /// the action timeline in both exports.
        /// </summary>
        public List<RepairItemResult> Results = new List<RepairItemResult>();
        public List<ChkdskRun> Chkdsk = new List<ChkdskRun>();
        /// <summary>
        /// When UndoPath is empty, the journal line is left out of both exports.
        /// </summary>
        public string UndoPath = "";
        /// <summary>
        /// Undone takes precedence over every other outcome in Level, Title and Detail, whatever
        /// Results holds.
        /// </summary>
        public bool Undone;
        /// <summary>
        /// UndoSectors is only reported when Undone is set.
        /// </summary>
        public int UndoSectors;
        /// <summary>
        /// -1 means the partition count is unknown, and Detail leaves out the partition sentence.
        /// With 2, Detail appends "Windows voit maintenant 2 partition(s) sur la copie.", even when
        /// the count is 0.
        /// </summary>
        public int PartitionsSeen = -1;
        /// <summary>
        /// Note appears only in the HTML "À savoir" box, escaped, and only when it is non-empty.
        /// </summary>
        public string Note = "";

        /// <summary>
        /// This culture is used only for the long date in the HTML header, e.g. "d MMMM yyyy · HH
        /// 'h' mm" with French month names.
        /// </summary>
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

        /// <summary>
        /// Each of these three counts is a fresh pass over Results, so it reflects the list as it
        /// is when read. For results with 8 sectors ok, 4 ok and 16 failed: Confirmed 2, Failed 1,
        /// Sectors 12.
        /// </summary>
        public int Confirmed { get { int n = 0; foreach (var r in Results) if (r.Ok) n++; return n; } }
        public int Failed { get { int n = 0; foreach (var r in Results) if (!r.Ok) n++; return n; } }
        public int Sectors { get { int n = 0; foreach (var r in Results) if (r.Ok) n += r.Sectors; return n; } }

        /// <summary>
        /// Level selects the HTML verdict colour and glyph. Its tests run in order: undone gives
        /// info, any failure gives bad, at least one confirmation gives ok, and otherwise info.
        /// </summary>
        public string Level
        {
            get
            {
                if (Undone) return "info";
                if (Failed > 0) return "bad";
                return Confirmed > 0 ? "ok" : "info";
            }
        }
        public string Title
        {
            get
            {
                if (Undone) return "Réparations annulées : la copie est revenue à son état d'avant";
                // The failure title names a single failure, matching Detail's statement that the
                // actions after a failure were not started.
                if (Failed > 0) return string.Format("Réparation interrompue : {0} action(s) confirmée(s), 1 échec", Confirmed);
                if (Confirmed > 0) return string.Format("{0} réparation(s) faite(s), relue(s) et confirmée(s)", Confirmed);
                return "Aucune écriture faite";
            }
        }
        public string Detail
        {
            get
            {
                if (Undone) return string.Format("{0} secteur(s) remis comme avant, relus et vérifiés.", UndoSectors);
                // The partition sentence is built once and appended to every non-undone Detail.
                string saw = PartitionsSeen >= 0 ? string.Format(" Windows voit maintenant {0} partition(s) sur la copie.", PartitionsSeen) : "";
                if (Failed > 0) return "Voir le détail de l'action en échec ci-dessous ; les actions suivantes n'ont pas été lancées." + saw;
                // Only confirmed repairs mention backup before writing and re-reading afterwards,
                // plus the warning that unreadable source areas stay zeroed.
                if (Confirmed > 0) return "Chaque secteur a été sauvegardé avant d'être écrit puis relu après." + saw + " Les zones illisibles du disque d'origine restent perdues (zéros).";
                return "Les contrôles se sont faits sans modifier la copie." + saw;
            }
        }

        // ---- exports ----------------------------------------------------
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("RAPPORT DE RÉPARATION DE LA COPIE · Disques difficiles");
            // The machine name is appended only when present.
            sb.AppendLine(Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + (Machine.Length > 0 ? " · " + Machine : ""));
            if (Disk != null) sb.AppendLine("COPIE : Disque " + Disk.Number + " · " + Disk.DisplayName + " · " + Disk.SizeFormatted);
            sb.AppendLine("RÉSULTAT : " + Title);
            sb.AppendLine("  " + Detail);
            if (Before != null)
            {
                sb.AppendLine("CONSTATS");
                // Each finding is written as "[state] title — detail", and the dash part is left
                // out when Detail is empty.
                foreach (var f in Before.Findings) sb.AppendLine("  [" + f.State + "] " + f.Title + (f.Detail.Length > 0 ? " — " + f.Detail : ""));
            }
            sb.AppendLine("ACTIONS");
            // Times use the invariant HH:mm:ss format. A failed action gets " ÉCHEC " between the
            // time and the title; a confirmed one gets a single space.
            foreach (var r in Results) sb.AppendLine("  " + r.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                + (r.Ok ? " " : " ÉCHEC ") + r.Title + " — " + r.Text);
            foreach (var c in Chkdsk)
            {
                // Fix decides between "(correction)" and "(aperçu)". The full chkdsk output
                // follows, not shortened, unlike in the HTML.
                sb.AppendLine("CONTRÔLE WINDOWS " + c.Partition + (c.Fix ? " (correction)" : " (aperçu)") + " : " + c.Meaning);
                sb.AppendLine(c.Output);
            }
            if (UndoPath.Length > 0) sb.AppendLine("JOURNAL D'ANNULATION : " + UndoPath);
            return sb.ToString();
        }

        /// <summary>
        /// Escapes &amp;, &lt;, &gt; and quotes for text and attribute content, turning null into
        /// "". The &amp; replacement must come first; otherwise the entities made by later
        /// replacements would be escaped again, e.g. "&lt;" would end up as "&amp;amp;lt;".
        /// </summary>
        static string E(string t) { return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
        /// <summary>
        /// Wraps an escaped label in a pill whose class comes from the stylesheet's c-* colours.
        /// </summary>
        static string Chip(string cls, string t) { return "<span class=\"chip " + cls + "\">" + E(t) + "</span>"; }

        /// <summary>
        /// Self-contained HTML export, printable to PDF: one sheet, the verdict
        /// first, then the findings, the actions and the Windows checks.
        /// </summary>
        public string ToHtml(string logoDataUri)
        {
            // Badge and glyph follow Level: ok gives v-ok and ✓, bad gives v-bad and ✕, and
            // anything else gives v-info and "i".
            string badge = Level == "ok" ? "v-ok" : Level == "bad" ? "v-bad" : "v-info";
            string glyph = Level == "ok" ? "✓" : Level == "bad" ? "✕" : "i";
            var sb = new StringBuilder();
            // Css must run first: it writes the doctype, head, styles, body and print toolbar that
            // everything below sits inside.
            Css(sb);
            sb.Append("<div class=\"sheet\">");
            sb.Append("<div class=\"aHead\"><div class=\"brand\">");
            // The logo is written only when a URI is given, and it is placed in the src attribute
            // exactly as passed.
            if (!string.IsNullOrEmpty(logoDataUri)) sb.Append("<img class=\"logo\" alt=\"\" src=\"" + logoDataUri + "\">");
            // The report number is Started as yyyyMMdd-HHmm, e.g. a start at 14:05 on 3 March 2024
            // gives "N° 20240303-1405".
            sb.Append("<div><b>BellaLix</b><span>Disk Cloner · Réparation de la copie</span></div></div><div class=\"meta\"><b class=\"num\">N° " + E(Started.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)) + "</b>" + E(Started.ToString("d MMMM yyyy · HH 'h' mm", Fr)) + "<br>Poste : " + E(Machine) + "</div></div>");
            // The serial part is added only when SerialNumber is non-empty.
            sb.Append("<div class=\"aTitle\"><h3>" + E(Disk != null ? "Copie · Disque " + Disk.Number + " · " + Disk.DisplayName : "Copie") + "</h3><p>" + E(Disk != null ? Disk.SizeFormatted + (Disk.SerialNumber.Length > 0 ? " · série " + Disk.SerialNumber : "") : "") + "</p></div>");
            sb.Append("<div class=\"verdict " + badge + "\"><div class=\"vic\">" + glyph + "</div><div><h3>" + E(Title) + "</h3><p>" + E(Detail) + "</p></div></div>");
            // The " k" and " w" classes colour the confirmed and failed figures only when they are
            // non-zero. This line also opens the pad div, which the closing tags at the end of the
            // sheet close.
            sb.Append(string.Format("<div class=\"figs\"><div class=\"fig{0}\"><b class=\"num\">{1}</b><span>réparation(s) confirmée(s)</span></div><div class=\"fig\"><b class=\"num\">{2}</b><span>secteur(s) écrit(s) et relu(s)</span></div><div class=\"fig{3}\"><b class=\"num\">{4}</b><span>échec(s)</span></div></div><div class=\"pad\">",
                Confirmed > 0 ? " k" : "", Confirmed, Sectors, Failed > 0 ? " w" : "", Failed));

            sb.Append("<h2 class=\"sec\">Constats avant réparation</h2><table class=\"t\">");
            if (Before != null)
                foreach (var f in Before.Findings)
                {
                    // Finding states map to chip classes and labels in the same order on this line
                    // and the next; any state not listed falls back to c-info / Information.
                    string cls = f.State == "ok" ? "c-ok" : f.State == "fix" ? "c-fix" : f.State == "warn" ? "c-warn" : f.State == "bad" ? "c-bad" : "c-info";
                    string lbl = f.State == "ok" ? "OK" : f.State == "fix" ? "Réparable" : f.State == "warn" ? "À traiter" : f.State == "bad" ? "Grave" : "Information";
                    sb.Append("<tr><td>" + E(f.Title) + (f.Detail.Length > 0 ? "<small>" + E(f.Detail) + "</small>" : "") + "</td><td>" + Chip(cls, lbl) + "</td></tr>");
                }
            sb.Append("</table>");

            sb.Append("<h2 class=\"sec\">Actions effectuées</h2>");
            // With no results, a single "Aucune écriture." box replaces the timeline.
            if (Results.Count == 0) sb.Append("<div class=\"reco\">Aucune écriture.</div>");
            else
            {
                sb.Append("<ul class=\"tl\">");
                // Each timeline dot is green for a confirmed action and red for a failed one,
                // using the stylesheet's --ok and --bad variables.
                foreach (var r in Results)
                    sb.Append("<li><time>" + E(r.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)) + "</time><i style=\"background:" + (r.Ok ? "var(--ok)" : "var(--bad)") + "\"></i><span>" + E(r.Title) + " " + Chip(r.Ok ? "c-ok" : "c-bad", r.Ok ? "Confirmé" : "Échec") + "<small style=\"display:block;color:var(--mut)\">" + E(r.Text) + "</small></span></li>");
                sb.Append("</ul>");
            }

            // The chkdsk section appears only when at least one run was recorded.
            if (Chkdsk.Count > 0)
            {
                sb.Append("<h2 class=\"sec\">Contrôles Windows (chkdsk)</h2>");
                // Exit code 0 or 1 gives a green chip. -2 (chkdsk failed to start or run), or 3 on
                // a fixing pass, gives red. Anything else, including -1 for a stopped check or 3
                // on a preview, gives amber. Output longer than 6000 characters keeps only its
                // last 6000 behind a "[…]" line: 10000 characters keep characters 4000 to 9999.
                foreach (var c in Chkdsk)
                    sb.Append("<div style=\"margin-bottom:10px\"><b>" + E(c.Partition) + "</b> · " + (c.Fix ? "correction" : "aperçu, sans option de correction") + " " + Chip(c.ExitCode == 0 || c.ExitCode == 1 ? "c-ok" : c.ExitCode == -2 || (c.ExitCode == 3 && c.Fix) ? "c-bad" : "c-warn", c.Meaning) + "<pre>"
                        + E(c.Output.Length > 6000 ? "[…]\n" + c.Output.Substring(c.Output.Length - 6000) : c.Output) + "</pre></div>");
            }

            // The undo note repeats UndoSectors, e.g. 12 gives "12 secteur(s) ont été remis comme
            // avant".
            if (Undone)
                sb.Append("<h2 class=\"sec\">Annulation</h2><div class=\"reco\">" + E(UndoSectors + " secteur(s) ont été remis comme avant, relus et vérifiés.") + "</div>");

            // The journal path and Note are escaped separately; the fixed sentences around them
            // contain no markup characters.
            sb.Append("<h2 class=\"sec\">À savoir</h2><div class=\"reco\">Toutes les écritures ont été faites sur la COPIE ; le disque d'origine n'a pas été touché. "
                      + E(UndoPath.Length > 0 ? "Journal d'annulation conservé : " + UndoPath : "") + " Les zones illisibles du disque d'origine sont des zéros sur la copie : les fichiers qui s'y trouvaient sont partiels ou perdus."
                      + (Note.Length > 0 ? " " + E(Note) : "") + "</div>");
            // Closes the signature block, the footer, then the pad and sheet divs, then body and
            // html, all of which were opened earlier in ToHtml or by Css.
            sb.Append("<div class=\"sign\"><div>Technicien</div><div>Date</div></div><div class=\"foot\"><span>Ce rapport décrit ce qui a été mesuré et écrit le jour de l'intervention.</span><span>Disk Cloner BellaLix</span></div></div></div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the complete page prologue. The stylesheet sizes the sheet to A4 width, hides the
        /// noprint toolbar when printing, keeps background colours in print, and avoids page breaks
        /// inside rows, cards and the verdict.
        /// </summary>
        static void Css(StringBuilder w)
        {
            w.Append(
@"<!doctype html><html lang=""fr""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>Rapport de réparation de la copie</title><style>
:root{--ink:#14213D;--mut:#5B6B85;--soft:#8A97AD;--line:#DCE3EE;--line2:#EEF2F8;--navy:#1B4A94;--blue:#1D5BD8;--blue-s:#EAF1FD;--ok:#1E8E3E;--ok-s:#E7F5EC;--ok-d:#145C28;--warn:#B45309;--warn-s:#FEF3E2;--warn-d:#7A3E06;--bad:#C62828;--bad-s:#FDECEC;--bad-d:#8E1B1B;--gray-s:#F3F6FB;color-scheme:light}
*{box-sizing:border-box}
body{margin:0;background:#D9E0EA;font:13px/1.45 Segoe UI,Noto Sans,Arial,sans-serif;color:var(--ink);padding:18px 16px}
.tools{max-width:794px;margin:0 auto 12px;display:flex;gap:10px;align-items:center}
.tools button{border:0;border-radius:8px;padding:9px 18px;font:600 13px Segoe UI,Arial,sans-serif;background:var(--blue);color:#fff;cursor:pointer}
.tools button.g{background:#6B7280}#cpok{color:var(--ok-d);font-size:12.5px}
.sheet{max-width:794px;margin:0 auto;background:#fff;border:1px solid #C5CFDD;border-radius:4px;overflow:hidden}
.pad{padding:0 44px}.num{font-variant-numeric:tabular-nums}
.aHead{display:flex;justify-content:space-between;align-items:center;padding:26px 44px 14px;gap:16px}
.brand{display:flex;gap:12px;align-items:center}.logo{width:46px;height:46px;object-fit:contain}
.brand b{font-size:15px;display:block}.brand span{font-size:11px;color:var(--mut)}
.meta{text-align:right;font-size:11px;color:var(--mut)}.meta b{display:block;font-size:12.5px;color:var(--ink)}
.aTitle{padding:4px 44px 0}.aTitle h3{font-size:25px;margin:0 0 2px;letter-spacing:-.2px}.aTitle p{margin:0;color:var(--mut)}
.verdict{display:grid;grid-template-columns:62px 1fr;gap:16px;align-items:center;margin:18px 44px 0;border-radius:12px;padding:18px 20px;border:1.5px solid}
.verdict h3{margin:0 0 2px;font-size:19px}.verdict p{margin:0}
.vic{width:56px;height:56px;border-radius:50%;display:grid;place-items:center;font-size:28px;color:#fff;font-weight:700}
.v-ok{background:var(--ok-s);border-color:var(--ok);color:var(--ok-d)}.v-ok .vic{background:var(--ok)}
.v-fix{background:var(--blue-s);border-color:var(--blue);color:#163C7A}.v-fix .vic{background:var(--blue)}
.v-warn{background:var(--warn-s);border-color:var(--warn);color:var(--warn-d)}.v-warn .vic{background:var(--warn)}
.v-bad{background:var(--bad-s);border-color:var(--bad);color:var(--bad-d)}.v-bad .vic{background:var(--bad)}
.v-info{background:var(--gray-s);border-color:var(--soft);color:#34415C}.v-info .vic{background:var(--soft)}
.figs{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:12px 44px 0}
.fig{border:1px solid var(--line);border-radius:10px;padding:10px 14px}.fig b{font-size:26px;font-weight:600;display:block;line-height:1.1}.fig span{font-size:11.5px;color:var(--mut)}
.fig.k b{color:var(--ok)}.fig.w b{color:var(--warn)}
h2.sec{font-size:10.5px;letter-spacing:1.1px;text-transform:uppercase;color:var(--mut);margin:26px 0 10px;padding-bottom:6px;border-bottom:1px solid var(--line);font-weight:700}
.chip{display:inline-block;border-radius:99px;padding:2px 10px;font-size:11px;font-weight:700;white-space:nowrap}
.c-ok{background:var(--ok-s);color:var(--ok)}.c-fix{background:var(--blue-s);color:var(--blue)}.c-warn{background:var(--warn-s);color:var(--warn)}.c-bad{background:var(--bad-s);color:var(--bad)}.c-info{background:var(--gray-s);color:var(--mut)}
.ba{display:grid;grid-template-columns:1fr 34px 1fr}.ba.one{grid-template-columns:1fr}
.ba .box{border:1px solid var(--line);border-radius:8px;padding:12px 14px}.ba .arrow{display:grid;place-items:center;color:var(--soft);font-size:18px}
.ba .box h4{margin:0 0 6px;font-size:10.5px;letter-spacing:.8px;text-transform:uppercase;color:var(--mut)}
.ba ul{margin:0;padding:0;list-style:none}.ba li{padding:3px 0;display:flex;justify-content:space-between;gap:10px}
table.t{width:100%;border-collapse:collapse}.t td{padding:8px 0;border-top:1px solid var(--line2);vertical-align:top}.t tr:first-child td{border-top:0}.t td:last-child{text-align:right;white-space:nowrap;padding-left:12px}.t small{display:block;color:var(--mut);font-size:11.5px}
.dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:8px}
.tl{margin:0;padding:0;list-style:none}.tl li{display:grid;grid-template-columns:62px 14px 1fr;gap:10px;padding:5px 0}.tl time{color:var(--mut);font-variant-numeric:tabular-nums}.tl i{width:10px;height:10px;border-radius:50%;margin-top:5px}
.reco{background:var(--gray-s);border-radius:8px;padding:12px 16px}
.sign{display:grid;grid-template-columns:1fr 1fr;gap:30px;margin-top:26px}.sign div{border-top:1px solid var(--soft);padding-top:5px;color:var(--mut);font-size:11px}
.foot{display:flex;justify-content:space-between;gap:12px;border-top:1px solid var(--line);margin-top:26px;padding:10px 0 16px;color:var(--soft);font-size:10.5px}
@media (max-width:640px){.pad,.aHead,.aTitle{padding-left:18px;padding-right:18px}.verdict,.figs{margin-left:18px;margin-right:18px}.ba{grid-template-columns:1fr}.ba .arrow{display:none}.aHead{flex-direction:column;align-items:flex-start}.meta{text-align:left}}
@page{size:A4;margin:10mm}
@media print{.noprint{display:none!important}body{background:#fff;padding:0}.sheet{border:0;border-radius:0;max-width:none}}
*{-webkit-print-color-adjust:exact;print-color-adjust:exact}
tr,li,.fig,.box,.reco,.verdict{break-inside:avoid}h2.sec{break-after:avoid}
pre{white-space:pre-wrap;font:11.5px Consolas,monospace;background:#F3F6FB;border-radius:8px;padding:10px 12px;margin:6px 0 0}</style></head><body><div class=""tools noprint""><button onclick=""window.print()"">🖨 Imprimer / Enregistrer en PDF</button></div>");
        }
    }
}
