/*
 * Builds the intervention report for one disk diagnosis from a first result, an optional second
 * result taken after corrections, the actions performed, and devices found without a disk. ToText
 * writes a plain trace in a fixed order. ToHtml builds a standalone page whose verdict and
 * remaining count come from Last, and it embeds the ToText output in a hidden textarea for the
 * copy button. Static helpers map each state to a label, a chip class and a dot color. Every
 * caller-supplied string goes through E before it reaches the markup, except the logo URI.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DiskCloner.Diag
{
    /// <summary>
    /// Rapport d'intervention d'un diagnostic. Deux parties : le texte exact de la trace,
    /// et un fichier HTML autonome que le client ouvre puis imprime ou enregistre en PDF.
    /// </summary>
    public sealed class DiagReportData
    {
        /// <summary>
        /// Used only for the long header date in the HTML, so the month is written in French. Every
        /// other timestamp uses the invariant culture so stamps and file names do not depend on the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

        /// <summary>
        /// When null, ToText skips the disk and findings sections, and ToHtml returns only the
        /// short "Aucun diagnostic" page.
        /// </summary>
        public DiagResult Before;
        /// <summary>
        /// Set only when the disk was read again after corrections. Its presence switches the HTML
        /// to the before/after layout, lets findings show "Corrigé", and is required for the
        /// success verdict.
        /// </summary>
        public DiagResult After;
        /// <summary>
        /// Defaults to local time at construction. It feeds the file stem, the report number and
        /// both headers.
        /// </summary>
        public DateTime Created = DateTime.Now;
        /// <summary>
        /// Starts empty rather than null because ToText reads Length to decide whether to append
        /// the " · machine" suffix.
        /// </summary>
        public string Machine = "";
        /// <summary>
        /// An action's Tag is compared with a finding's Id to mark that finding as fixed. Only
        /// actions with Ok set count as corrections.
        /// </summary>
        public List<DiagAction> Actions = new List<DiagAction>();
        /// <summary>
        /// Listed in their own section. The HTML always shows them with the "À traiter" chip,
        /// whatever their state.
        /// </summary>
        public List<DiagFinding> Orphans = new List<DiagFinding>();

        /// <summary>
        /// Returns the after result when present, otherwise the first one, and null when neither is
        /// set. The verdict, the recommendation and the remaining count all come from here.
        /// </summary>
        public DiagResult Last { get { return After ?? Before; } }

        /// <summary>
        /// Shared by the text trace and the HTML chips. Info and any unlisted state fall to
        /// "Information".
        /// </summary>
        public static string StateLabel(DiagState s)
        {
            switch (s) { case DiagState.Ok: return "OK"; case DiagState.Fixable: return "Corrigeable";
                         case DiagState.ToDo: return "À traiter"; case DiagState.Failed: return "Échec";
                         default: return "Information"; }
        }

        /// <summary>
        /// Parts are joined with " · ". PartitionStyle 2 gives GPT, 1 gives MBR, and any other
        /// value gives "non initialisé". The partition count appears only when PartitionsKnown, and
        /// RAW only when above zero. For example, online, GPT, 3 known partitions and 1 RAW gives
        /// "en ligne · GPT · 3 partition(s) · 1 RAW".
        /// </summary>
        public static string DescribeState(DiagFacts f)
        {
            var p = new List<string>();
            p.Add(f.IsOffline ? "hors ligne" : "en ligne");
            if (f.IsReadOnly) p.Add("lecture seule");
            p.Add(f.PartitionStyle == 2 ? "GPT" : f.PartitionStyle == 1 ? "MBR" : "non initialisé");
            if (f.PartitionsKnown) p.Add(f.PartitionCount + " partition(s)");
            if (f.RawPartitionCount > 0) p.Add(f.RawPartitionCount + " RAW");
            return string.Join(" · ", p.ToArray());
        }

        /// <summary>
        /// Gives "Rapport-Disque" plus the disk number, then "-" and the yyyy-MM-dd-HHmm stamp. The
        /// number is dropped when Before is null. The format contains no colons or slashes, so the
        /// result can serve as a file name.
        /// </summary>
        public static string FileStem(DiagReportData r)
        {
            string disk = r.Before != null ? "Disque" + r.Before.Facts.Number : "Disque";
            return "Rapport-" + disk + "-" + r.Created.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------------ texte

        public string ToText()
        {
            // Sections follow a fixed order: header, disk and findings, orphans, actions, after
            // state, verdict.
            var sb = new StringBuilder();
            sb.AppendLine("RAPPORT D'INTERVENTION · Disques difficiles");
            sb.AppendLine(Created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + (Machine.Length > 0 ? " · " + Machine : ""));

            if (Before != null)
            {
                var f = Before.Facts;
                sb.AppendLine();
                // The serial suffix is added only when non-empty. Size goes through DiagEngine.Sz
                // here even when it is zero, whereas the HTML title substitutes a phrase in that
                // case.
                sb.AppendLine("DISQUE : Disque " + f.Number + " · " + f.Model + " · " + f.KindName + " " + f.BusName + " · " + DiagEngine.Sz(f.Size)
                    + (f.Serial.Length > 0 ? " · série " + f.Serial : ""));
                sb.AppendLine("ÉTAT AVANT : " + DescribeState(f));
                sb.AppendLine();
                sb.AppendLine("CONSTATS");
                // Each finding becomes "[label] title", with " — detail" appended only when the
                // detail is non-empty.
                foreach (var x in Before.Findings)
                    sb.AppendLine("  [" + StateLabel(x.State) + "] " + x.Title + (x.Detail.Length > 0 ? " — " + x.Detail : ""));
            }

            if (Orphans.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("PÉRIPHÉRIQUES DÉTECTÉS SANS DISQUE");
                foreach (var o in Orphans) sb.AppendLine("  " + o.Title + " — " + o.Detail);
            }

            sb.AppendLine();
            sb.AppendLine("ACTIONS");
            // The ACTIONS heading is always printed. With an empty list this note stands in for
            // the lines, and the loop below adds nothing.
            if (Actions.Count == 0) sb.AppendLine("  Aucune action effectuée (diagnostic en lecture seule).");
            // A failed action gets " ÉCHEC " between its time and its text. A successful one gets
            // a single space.
            foreach (var a in Actions) sb.AppendLine("  " + a.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + (a.Ok ? " " : " ÉCHEC ") + a.Text);

            if (After != null)
            {
                sb.AppendLine();
                sb.AppendLine("ÉTAT APRÈS : " + DescribeState(After.Facts));
            }

            // Because Last prefers After, the verdict printed is the post-correction one whenever
            // a second reading exists.
            var last = Last;
            if (last != null)
            {
                sb.AppendLine();
                sb.AppendLine("VERDICT : " + last.Verdict.Title);
                sb.AppendLine("  " + last.Verdict.Detail);
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ HTML

        /// <summary>
        /// Feuille autonome, en ligne : aucune dépendance externe, aucun script hors de la fonction
        /// du bouton Copier. Les fonds sont forcés à l'impression, parce qu'une carte teintée
        /// imprimée en noir avec contour n'a plus de sens.
        /// </summary>
        public string ToHtml(string logoDataUri)
        {
            var last = Last;
            // Taken whenever Before is null, even if After is set, because every later section
            // reads Before.Facts and Before.Findings.
            if (Before == null || last == null) return "<!doctype html><meta charset=\"utf-8\"><title>Rapport</title><p>Aucun diagnostic.";

            var f = Before.Facts;

            int findings = 0;
            foreach (var x in Before.Findings) if (x.State != DiagState.Ok && x.State != DiagState.Info) findings++;
            int fixedDone = 0;
            // Counts successful actions without checking that any of them matches a finding.
            foreach (var a in Actions) if (a.Ok) fixedDone++;
            int open = CountOpen(last);
            // Success needs all three conditions. For example, 3 faults, 2 successful actions and
            // an After with 0 open gives true. The same counts without After give false, since
            // nothing was confirmed by a second reading.
            bool success = After != null && fixedDone > 0 && open == 0;

            var sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            sb.Append("<title>Rapport d'intervention · Disque ").Append(f.Number).Append("</title><style>" + SharedCss + "</style></head><body>");

            // The noprint class hides this toolbar when printing. cp() is defined in the script
            // appended at the end of the page.
            sb.Append("<div class=\"tools noprint\"><button onclick=\"window.print()\">🖨 Imprimer / Enregistrer en PDF</button>" +
                      "<button class=\"g\" onclick=\"cp()\">Copier le rapport</button><span id=\"cpok\"></span></div>");

            sb.Append("<div class=\"sheet\">");

            // En-tête
            sb.Append("<div class=\"aHead\"><div class=\"brand\">");
            // The logo is skipped when null or empty. The URI is inserted without going through E.
            if (!string.IsNullOrEmpty(logoDataUri)) sb.Append("<img class=\"logo\" alt=\"\" src=\"" + logoDataUri + "\">");
            sb.Append("<div><b>Calnezo-Shop</b><span>Disk Cloner · Rapport d'intervention</span></div></div>");
            // The report number is the compact yyyyMMdd-HHmm stamp. The next line writes the same
            // moment in French long form, such as the day, the month name and the year, then hours
            // "h" minutes.
            sb.Append("<div class=\"meta\"><b class=\"num\">N° " + E(Created.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)) + "</b>"
                + E(Created.ToString("d MMMM yyyy · HH 'h' mm", Fr))
                + "<br>Poste : " + E(Machine) + "</div></div>");

            // Titre
            sb.Append("<div class=\"aTitle\"><h3>Disque ").Append(f.Number).Append(" · ").Append(E(f.Model.Length > 0 ? f.Model : "Disque inconnu")).Append("</h3>");
            // A zero size shows "capacité non fournie" instead of a formatted capacity.
            sb.Append("<p>").Append(E(f.KindName + " · " + (f.Size > 0 ? DiagEngine.Sz(f.Size) : "capacité non fournie")
                + (f.Serial.Length > 0 ? " · série " + f.Serial : ""))).Append("</p></div>");

            // Verdict
            string cls, ic; switch (last.Verdict.Level)
            {
                // The verdict level picks the card's CSS class and icon. Any level not listed
                // falls to the grey info style.
                case DiagVerdictLevel.Healthy: cls = "v-ok"; ic = "✓"; break;
                case DiagVerdictLevel.Fixable: cls = "v-fix"; ic = "↻"; break;
                case DiagVerdictLevel.DataLikely: cls = "v-warn"; ic = "!"; break;
                case DiagVerdictLevel.Physical: cls = "v-bad"; ic = "✕"; break;
                default: cls = "v-info"; ic = "i"; break;
            }
            string vTitle = last.Verdict.Title, vDetail = last.Verdict.Detail;
            // A confirmed success replaces the class, icon, title and detail shown in the card.
            // The Recommandation section further down still prints last.Verdict.Detail unchanged.
            if (success)
            {
                cls = "v-ok"; ic = "✓";
                vTitle = "Réparé : aucun problème restant";
                vDetail = "Les corrections ont été faites, puis le disque a été relu pour les confirmer.";
            }
            sb.Append("<div class=\"verdict " + cls + "\"><div class=\"vic\">" + ic + "</div><div>");
            sb.Append("<h3>" + E(vTitle) + "</h3><p>" + E(vDetail) + "</p></div></div>");

            // Chiffres
            sb.Append("<div class=\"figs\"><div class=\"fig\"><b class=\"num\">" + findings + "</b><span>panne(s) trouvée(s)</span></div>");
            // The figure turns green ("k") as soon as one action succeeded. " et relue(s)" is
            // appended only when a second reading exists.
            sb.Append("<div class=\"fig" + (fixedDone > 0 ? " k" : "") + "\"><b class=\"num\">" + fixedDone + "</b><span>corrigée(s)"
                + (After != null ? " et relue(s)" : "") + "</span></div>");
            // Zero remaining shows green. Any other count shows in the warning color.
            sb.Append("<div class=\"fig" + (open == 0 ? " k" : " w") + "\"><b class=\"num\">" + open + "</b><span>restante(s)</span></div></div>");

            sb.Append("<div class=\"pad\">");

            // Avant / Après
            sb.Append("<h2 class=\"sec\">" + (After != null ? "Avant / après" : "État du disque") + "</h2>");
            // With a second reading, two boxes sit around an arrow. Otherwise a single box uses
            // the one-column grid.
            if (After != null)
            {
                sb.Append("<div class=\"ba\">" + BeforeAfterBox("Avant", f) + "<div class=\"arrow\">→</div>" + BeforeAfterBox("Après", After.Facts) + "</div>");
            }
            else sb.Append("<div class=\"ba one\">" + BeforeAfterBox("État constaté", f) + "</div>");

            // Constats avec état réel
            sb.Append("<h2 class=\"sec\">Contrôles effectués</h2><table class=\"t\">");
            // Rows come from the first reading's findings, so a finding that disappeared after
            // correction still gets a row.
            foreach (var x in Before.Findings)
            {
                bool wasFixed = false;
                // A finding shows "Corrigé" only if a second reading exists, it was Fixable, and
                // some successful action carries its Id as Tag. Otherwise its original state chip
                // is used.
                if (After != null && x.State == DiagState.Fixable)
                    foreach (var a in Actions) if (a.Ok && a.Tag == x.Id) { wasFixed = true; break; }

                string chipCls = wasFixed ? "c-fix" : StateChipClass(x.State);
                string chipTxt = wasFixed ? "Corrigé" : StateLabel(x.State);

                // The dot color comes from StateDot, or from the blue token for a corrected
                // finding, and must name a variable defined in SharedCss.
                sb.Append("<tr><td><span class=\"dot\" style=\"background:" + (wasFixed ? "var(--blue)" : StateDot(x.State)) + "\"></span>"
                    + E(x.Title) + (x.Detail.Length > 0 ? "<small>" + E(x.Detail) + "</small>" : "") + "</td>");
                sb.Append("<td>" + Chip(chipCls, chipTxt) + "</td></tr>");
            }
            sb.Append("</table>");

            if (Orphans.Count > 0)
            {
                sb.Append("<h2 class=\"sec\">Périphériques détectés sans disque</h2><table class=\"t\">");
                foreach (var o in Orphans)
                    sb.Append("<tr><td><span class=\"dot\" style=\"background:var(--warn)\"></span>" + E(o.Title) + "<small>" + E(o.Detail) + "</small></td><td>" + Chip("c-warn", "À traiter") + "</td></tr>");
                sb.Append("</table>");
            }

            // Actions
            sb.Append("<h2 class=\"sec\">Actions effectuées</h2>");
            // The same empty case as the text trace, with a fixed read-only note instead of a
            // timeline.
            if (Actions.Count == 0)
            {
                sb.Append("<div class=\"reco\">Aucune : diagnostic en lecture seule, aucun réglage du disque modifié.</div>");
            }
            else
            {
                sb.Append("<ul class=\"tl\">");
                // Each timeline entry shows the time, a green or red marker, the action text and a
                // chip. Successful actions get "Confirmé à la relecture" and failed ones get
                // "Échec".
                foreach (var a in Actions)
                    sb.Append("<li><time>" + E(a.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)) + "</time>"
                        + "<i style=\"background:" + (a.Ok ? "var(--ok)" : "var(--bad)") + "\"></i>"
                        + "<span>" + E(a.Text) + " " + (a.Ok ? Chip("c-ok", "Confirmé à la relecture") : Chip("c-bad", "Échec")) + "</span></li>");
                sb.Append("</ul>");
            }

            // Recommandation
            sb.Append("<h2 class=\"sec\">Recommandation</h2><div class=\"reco\">" + E(last.Verdict.Detail) + "</div>");

            // Two empty labelled lines, left for a handwritten signature and date on the printed
            // page.
            sb.Append("<div class=\"sign\"><div>Technicien</div><div>Date</div></div>");
            sb.Append("<div class=\"foot\"><span>Ce rapport décrit ce qui a été mesuré le jour de l'intervention. Il ne remplace pas l'avis d'un laboratoire en cas de panne physique.</span><span>Disk Cloner Calnezo-Shop</span></div>");

            sb.Append("</div></div>");

            // The plain text is escaped into a hidden textarea. Reading its value in the browser
            // returns the unescaped text, so the copy button copies exactly what ToText produced.
            var plain = ToText();
            sb.Append("<textarea id=\"plain\" hidden>" + E(plain) + "</textarea>");
            // Uses the asynchronous clipboard API. A rejected promise or a thrown exception both
            // show the message asking the user to select the text by hand.
            sb.Append("<script>function cp(){var t=document.getElementById('plain').value,o=document.getElementById('cpok');" +
                      "function ok(){o.textContent='Rapport copié';}function ko(){o.textContent='Copie impossible : sélectionnez le texte à la main';}" +
                      "try{navigator.clipboard.writeText(t).then(ok,ko);}catch(e){ko();}}</script>");
            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// The ampersand is replaced first so the entities added by the later replacements are not
        /// escaped again. Null becomes an empty string. Single quotes are left as they are, and the
        /// generated attributes all use double quotes.
        /// </summary>
        static string E(string t) { return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
        /// <summary>
        /// The text is escaped, but the class name is inserted as given, so callers pass only the
        /// fixed c-* names.
        /// </summary>
        static string Chip(string cls, string text) { return "<span class=\"chip " + cls + "\">" + E(text) + "</span>"; }

        /// <summary>
        /// Covers the same states as StateLabel. Every class returned must exist in SharedCss.
        /// </summary>
        static string StateChipClass(DiagState s)
        {
            switch (s) { case DiagState.Ok: return "c-ok"; case DiagState.Fixable: return "c-fix"; case DiagState.ToDo: return "c-warn";
                         case DiagState.Failed: return "c-bad"; default: return "c-info"; }
        }

        /// <summary>
        /// Returns a CSS variable reference for an inline style. Info and unlisted states use the
        /// soft grey.
        /// </summary>
        static string StateDot(DiagState s)
        {
            switch (s) { case DiagState.Ok: return "var(--ok)"; case DiagState.Fixable: return "var(--blue)"; case DiagState.ToDo: return "var(--warn)";
                         case DiagState.Failed: return "var(--bad)"; default: return "var(--soft)"; }
        }

        static int CountOpen(DiagResult r)
        {
            int n = 0;
            if (r == null) return 0;
            foreach (var x in r.Findings)
                if (x.State == DiagState.ToDo || x.State == DiagState.Fixable || x.State == DiagState.Failed) n++;
            return n;
        }

        /// <summary>
        /// Builds one list of three rows for the before/after section.
        /// </summary>
        static string BeforeAfterBox(string title, DiagFacts f)
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"box\"><h4>" + E(title) + "</h4><ul>");
            // A zero size takes priority and shows "Capacité inconnue" in red, whatever the online
            // flag says.
            sb.Append("<li>Connexion " + (f.Size == 0 ? Chip("c-bad", "Capacité inconnue") : (f.IsOffline ? Chip("c-warn", "Hors ligne") : Chip("c-ok", "En ligne"))) + "</li>");
            sb.Append("<li>Écriture " + (f.IsReadOnly ? Chip("c-warn", "Lecture seule") : Chip("c-ok", "Lecture et écriture")) + "</li>");
            // The style name follows the same 2/1/other mapping as DescribeState. The count is
            // appended only when known, for example "GPT · 2".
            string st = (f.PartitionStyle == 2 ? "GPT" : f.PartitionStyle == 1 ? "MBR" : "Non initialisé")
                + (f.PartitionsKnown ? " · " + f.PartitionCount : "");
            // Warns when any partition is RAW or when the style is exactly 0. Other unknown style
            // values read "Non initialisé" but keep the neutral info chip.
            sb.Append("<li>Partitions " + Chip(f.RawPartitionCount > 0 || f.PartitionStyle == 0 ? "c-warn" : "c-info",
                st + (f.RawPartitionCount > 0 ? " (" + f.RawPartitionCount + " RAW)" : "")) + "</li>");
            sb.Append("</ul></div>");
            return sb.ToString();
        }

        /// <summary>Feuille de style partagée du rapport.</summary>
        public const string SharedCss =
@"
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
";
    }
}
