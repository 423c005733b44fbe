/*
 * Gathers the figures of one rescue copy and turns them into a plain-text report and a standalone
 * French HTML page. RescueZone holds one unreadable zone, and RescueReportData is filled field by
 * field by its caller before either rendering is asked for. Title and Detail derive the verdict
 * from the NeverStarted, Completed and Cancelled flags and from the byte counts, checked in a
 * fixed order. ToText and ToHtml both reuse Title, Detail and the Sz formatter, so the two outputs
 * state the same verdict. Nothing here reads a disk or computes zones; every number comes from the
 * fields as they were set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DiskCloner.Rescue
{
    /// <summary>One unreadable zone to write in the report.</summary>
    public sealed class RescueZone
    {
        /// <summary>
        /// Offset is the distance in bytes from the start of the disk, printed as "À … du début" in
        /// HTML, and Length is the zone size; both go through Sz. Where is free text printed beside
        /// or beneath them.
        /// </summary>
        public long Offset;
        public long Length;
        public string Where = "";
    }

    /// <summary>
    /// Everything the rescue report needs, gathered once. Kept apart from the UI, so the
    /// figures, their formatting and the text copies are testable without WPF or a disk.
    /// </summary>
    public sealed class RescueReportData
    {
        /// <summary>
        /// Both default to the local time at construction, so a report whose times are never set
        /// shows a duration of 0 s.
        /// </summary>
        public DateTime Started = DateTime.Now;
        public DateTime Ended = DateTime.Now;
        public DiskInfo Source;
        public DiskInfo Target;
        /// <summary>
        /// Only TotalBytes and ReadBytes feed the percentage and UnreadBytes. ErrorBytes and
        /// NotTriedBytes are printed in the text report, and ErrorBytes also picks the colour of
        /// the unread figure in HTML.
        /// </summary>
        public long TotalBytes;
        public long ReadBytes;
        public long ErrorBytes;
        public long NotTriedBytes;
        /// <summary>
        /// Title and Detail test NeverStarted first, then Perfect (which needs Completed), then
        /// Completed, then Cancelled; any other combination reads as an interrupted copy.
        /// </summary>
        public bool Completed;
        public bool Cancelled;
        public bool NeverStarted;
        public string Machine = "";
        public int HeatPauses;
        /// <summary>
        /// MaxTemp takes precedence over NoTemperature in the text report; the HTML table uses only
        /// MaxTemp and shows "non annoncée" when it is null.
        /// </summary>
        public double? MaxTemp;
        public bool TargetOnline;
        public string StopReason = "";
        public string PassNote = "";
        public string IdentityNote = "";
        /// <summary>
        /// Zones are printed in list order. The text report lists all of them, while the HTML table
        /// stops after 200.
        /// </summary>
        public List<RescueZone> Zones = new List<RescueZone>();
        public string EstimateNote = "";
        public bool NoTemperature;

        public double PercentCopied
        {
            // Returns 0 when TotalBytes is 0 or negative, which avoids a division by zero; 750
            // read of 1000 gives 75.0.
            get { return TotalBytes > 0 ? 100.0 * ReadBytes / TotalBytes : 0; }
        }

        /// <summary>
        /// Everything not read, whatever the cause: 1000 total and 990 read gives 10. It goes
        /// negative if ReadBytes exceeds TotalBytes, and Sz then shows 0 o.
        /// </summary>
        public long UnreadBytes { get { return TotalBytes - ReadBytes; } }

        /// <summary>The copy finished and every byte was read.</summary>
        public bool Perfect { get { return Completed && UnreadBytes == 0; } }

        /// <summary>
        /// The fr-CA culture puts a comma in decimals, so 99.5 is shown as "99,5" in every
        /// percentage, size and temperature below.
        /// </summary>
        static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-CA");

        /// <summary>Bytes to a short, readable size.</summary>
        public static string Sz(long b)
        {
            // Clamps negative input so a negative difference never prints as a negative size.
            if (b < 0) b = 0;
            string[] u = { "o", "Ko", "Mo", "Go", "To" };
            double v = b; int i = 0;
            // Divides by 1024 until the value drops below 1024 or the last unit is reached:
            // 1,572,864 becomes 1536 Ko, then 1.5 Mo, printed "1,5 Mo". Plain bytes get no
            // decimal, and anything past To stays in To, e.g. "2048,0 To".
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString(i == 0 ? "0" : "0.0", Fr) + " " + u[i];
        }

        /// <summary>2 s, 1 min 18 s, 1 h 05 min.</summary>
        public static string Dur(TimeSpan t)
        {
            // Hours come from TotalHours truncated, minutes are padded to two digits and seconds
            // are dropped: 3900 s gives "1 h 05 min".
            if (t.TotalHours >= 1)
            {
                return (int)t.TotalHours + " h " + t.Minutes.ToString("00") + " min";
            }
            // Between one minute and one hour: 78 s gives "1 min 18 s". Under a minute only whole
            // seconds show, so 0.8 s gives "0 s".
            if (t.TotalMinutes >= 1)
            {
                return t.Minutes + " min " + t.Seconds.ToString("00") + " s";
            }
            return t.Seconds + " s";
        }

        /// <summary>One line saying how it went — the report opens on it.</summary>
        public string Title
        {
            get
            {
                // NeverStarted is checked first so it wins even when other flags are also set.
                if (NeverStarted) return "Copie non démarrée";
                if (Perfect) return "100 % copié : aucune zone illisible";
                // Completed with some unread bytes. The percentage is rounded to one decimal, so
                // 999,600 read of 1,000,000 gives "100,0 % copié · 400 o illisible".
                if (Completed)
                {
                    double pct = PercentCopied;
                    return pct.ToString("0.0", Fr) + " % copié · " + Sz(UnreadBytes) + " illisible";
                }
                // Cancelled and interrupted copies differ only in the wording of the first words.
                if (Cancelled) return "Copie arrêtée : " + PercentCopied.ToString("0.0", Fr) + " % copié";
                return "Copie interrompue : " + PercentCopied.ToString("0.0", Fr) + " % copié";
            }
        }

        /// <summary>What it means, in plain words.</summary>
        public string Detail
        {
            get
            {
                // StopReason, when not empty, is put in front of the fixed sentence with a space
                // between.
                if (NeverStarted)
                    return (StopReason.Length > 0 ? StopReason + " " : "") +
                           "Rien n'a été copié : le disque abîmé et le disque de destination sont inchangés. Corrigez la cause puis relancez.";
                if (Perfect)
                    return "Toutes les zones du disque abîmé ont pu être lues. La copie est complète ; une relecture complète de la destination n'a pas été faite.";
                if (Completed)
                    return "La copie contient tout ce qui était lisible. Les zones illisibles sont remplies de zéros sur la copie (jamais présentées comme intactes, et sans ancien contenu de la destination) : ne donnez pas cette copie comme complète.";
                // Shared by cancelled and interrupted copies; the stop reason sits between the two
                // fixed sentences.
                return "La copie n'est pas terminée. " + (StopReason.Length > 0 ? StopReason + " " : "") +
                       "La carte des zones est enregistrée : la copie pourra reprendre à l'endroit exact.";
            }
        }

        /// <summary>The report as plain text.</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("RAPPORT DE CLONE DE SAUVETAGE · Disques difficiles");
            // The end shows only hours and minutes, and the date is taken from Started; the
            // invariant culture keeps these stamps the same on every machine.
            sb.AppendLine(Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " -> " +
                          Ended.ToString("HH:mm", CultureInfo.InvariantCulture) + (Machine.Length > 0 ? " · " + Machine : ""));
            if (Source != null) sb.AppendLine("SOURCE : Disque " + Source.Number + " · " + Source.DisplayName + " · " + Source.SizeFormatted);
            if (Target != null) sb.AppendLine("DESTINATION : Disque " + Target.Number + " · " + Target.DisplayName + " · " + Target.SizeFormatted);
            sb.AppendLine("RÉSULTAT : " + Title);
            // The four sizes are printed as given; nothing here checks that copied, unreadable and
            // not-tried add up to the total.
            sb.AppendLine("  Copié : " + Sz(ReadBytes) + " · Illisible : " + Sz(ErrorBytes) + " · Non tenté : " + Sz(NotTriedBytes) + " · Total : " + Sz(TotalBytes));
            // When MaxTemp is null and NoTemperature is false, the temperature part is left out
            // entirely.
            sb.AppendLine("  Passes : " + PassNote + " · Pauses (chaleur) : " + HeatPauses +
                          (MaxTemp != null ? " · Température maximale : " + MaxTemp.Value.ToString("0", Fr) + " °C" :
                           (NoTemperature ? " · Température non annoncée par le disque" : "")));
            if (IdentityNote.Length > 0) sb.AppendLine("  Signature : " + IdentityNote);
            // The count in the heading is the full list size, and every zone follows with no
            // limit.
            sb.AppendLine("ZONES ILLISIBLES (" + Zones.Count + ")");
            foreach (var z in Zones)
                sb.AppendLine("  " + Sz(z.Offset) + " · " + Sz(z.Length) + " · " + z.Where);
            sb.AppendLine(Detail);
            return sb.ToString();
        }

        // ------------------------------------------------------------- html

        static string E(string t) { return (t ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }

        /// <summary>
        /// Builds a single self-contained page with inline CSS, and its only script is the print
        /// button. Text values go through E, which replaces &amp;, &lt;, &gt; and double quotes.
        /// The logo data URI is inserted as given, and only when it is not empty.
        /// </summary>
        public string ToHtml(string logoDataUri)
        {
            // Green, orange or red panel and icon follow Perfect, then Completed. NeverStarted is
            // applied afterwards so it always forces red, whatever the other flags say.
            string verdict = Perfect ? "v-ok" : (Completed ? "v-warn" : "v-bad");
            string vic = Perfect ? "✓" : (Completed ? "!" : "✕");
            if (NeverStarted) { verdict = "v-bad"; vic = "✕"; }

            var o = new StringBuilder();
            o.Append("<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                     "<title>Rapport de clone de sauvetage</title><style>\r\n" +
                     ":root{--ink:#14213D;--mut:#5B6B85;--soft:#8A97AD;--line:#DCE3EE;--line2:#EEF2F8;--navy:#1B4A94;--blue:#1D5BD8;--blue-s:#EAF1FD;--ok:#1E8E3E;--ok-s:#E7F5EC;--ok-d:#145C28;--warn:#B45309;--warn-s:#FEF3E2;--warn-d:#7A3E06;--bad:#C62828;--bad-s:#FDECEC;--bad-d:#8E1B1B;--gray-s:#F3F6FB;color-scheme:light}\r\n" +
                     "*{box-sizing:border-box}\r\n" +
                     "body{margin:0;background:#D9E0EA;font:13px/1.45 Segoe UI,Noto Sans,Arial,sans-serif;color:var(--ink);padding:18px 16px}\r\n" +
                     ".tools{max-width:794px;margin:0 auto 12px;display:flex;gap:10px;align-items:center}\r\n" +
                     ".tools button{border:0;border-radius:8px;padding:9px 18px;font:600 13px Segoe UI,Arial,sans-serif;background:var(--blue);color:#fff;cursor:pointer}\r\n" +
                     ".tools button.g{background:#6B7280}#cpok{color:var(--ok-d);font-size:12.5px}\r\n" +
                     ".sheet{max-width:794px;margin:0 auto;background:#fff;border:1px solid #C5CFDD;border-radius:4px;overflow:hidden}\r\n" +
                     ".pad{padding:0 44px}.num{font-variant-numeric:tabular-nums}\r\n" +
                     ".aHead{display:flex;justify-content:space-between;align-items:center;padding:26px 44px 14px;gap:16px}\r\n" +
                     ".brand{display:flex;gap:12px;align-items:center}.logo{width:46px;height:46px;object-fit:contain}\r\n" +
                     ".brand b{font-size:15px;display:block}.brand span{font-size:11px;color:var(--mut)}\r\n" +
                     ".meta{text-align:right;font-size:11px;color:var(--mut)}.meta b{display:block;font-size:12.5px;color:var(--ink)}\r\n" +
                     ".aTitle{padding:4px 44px 0}.aTitle h3{font-size:25px;margin:0 0 2px;letter-spacing:-.2px}.aTitle p{margin:0;color:var(--mut)}\r\n" +
                     ".verdict{display:grid;grid-template-columns:62px 1fr;gap:16px;align-items:center;margin:18px 44px 0;border-radius:12px;padding:18px 20px;border:1.5px solid}\r\n" +
                     ".verdict h3{margin:0 0 2px;font-size:19px}.verdict p{margin:0}\r\n" +
                     ".vic{width:56px;height:56px;border-radius:50%;display:grid;place-items:center;font-size:28px;color:#fff;font-weight:700}\r\n" +
                     ".v-ok{background:var(--ok-s);border-color:var(--ok);color:var(--ok-d)}.v-ok .vic{background:var(--ok)}\r\n" +
                     ".v-fix{background:var(--blue-s);border-color:var(--blue);color:#163C7A}.v-fix .vic{background:var(--blue)}\r\n" +
                     ".v-warn{background:var(--warn-s);border-color:var(--warn);color:var(--warn-d)}.v-warn .vic{background:var(--warn)}\r\n" +
                     ".v-bad{background:var(--bad-s);border-color:var(--bad);color:var(--bad-d)}.v-bad .vic{background:var(--bad)}\r\n" +
                     ".v-info{background:var(--gray-s);border-color:var(--soft);color:#34415C}.v-info .vic{background:var(--soft)}\r\n" +
                     ".figs{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;margin:12px 44px 0}\r\n" +
                     ".fig{border:1px solid var(--line);border-radius:10px;padding:10px 14px}.fig b{font-size:26px;font-weight:600;display:block;line-height:1.1}.fig span{font-size:11.5px;color:var(--mut)}\r\n" +
                     ".fig.k b{color:var(--ok)}.fig.w b{color:var(--warn)}\r\n" +
                     "h2.sec{font-size:10.5px;letter-spacing:1.1px;text-transform:uppercase;color:var(--mut);margin:26px 0 10px;padding-bottom:6px;border-bottom:1px solid var(--line);font-weight:700}\r\n" +
                     ".chip{display:inline-block;border-radius:99px;padding:2px 10px;font-size:11px;font-weight:700;white-space:nowrap}\r\n" +
                     ".c-ok{background:var(--ok-s);color:var(--ok)}.c-fix{background:var(--blue-s);color:var(--blue)}.c-warn{background:var(--warn-s);color:var(--warn)}.c-bad{background:var(--bad-s);color:var(--bad)}.c-info{background:var(--gray-s);color:var(--mut)}\r\n" +
                     ".ba{display:grid;grid-template-columns:1fr 34px 1fr}.ba.one{grid-template-columns:1fr}\r\n" +
                     ".ba .box{border:1px solid var(--line);border-radius:8px;padding:12px 14px}.ba .arrow{display:grid;place-items:center;color:var(--soft);font-size:18px}\r\n" +
                     ".ba .box h4{margin:0 0 6px;font-size:10.5px;letter-spacing:.8px;text-transform:uppercase;color:var(--mut)}\r\n" +
                     ".ba ul{margin:0;padding:0;list-style:none}.ba li{padding:3px 0;display:flex;justify-content:space-between;gap:10px}\r\n" +
                     "table.t{width:100%;border-collapse:collapse}.t td{padding:8px 0;border-top:1px solid var(--line2);vertical-align:top}.t tr:first-child td{border-top:0}.t td:last-child{text-align:right;white-space:nowrap;padding-left:12px}.t small{display:block;color:var(--mut);font-size:11.5px}\r\n" +
                     ".dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:8px}\r\n" +
                     ".tl{margin:0;padding:0;list-style:none}.tl li{display:grid;grid-template-columns:62px 14px 1fr;gap:10px;padding:5px 0}.tl time{color:var(--mut);font-variant-numeric:tabular-nums}.tl i{width:10px;height:10px;border-radius:50%;margin-top:5px}\r\n" +
                     ".reco{background:var(--gray-s);border-radius:8px;padding:12px 16px}\r\n" +
                     ".sign{display:grid;grid-template-columns:1fr 1fr;gap:30px;margin-top:26px}.sign div{border-top:1px solid var(--soft);padding-top:5px;color:var(--mut);font-size:11px}\r\n" +
                     ".foot{display:flex;justify-content:space-between;gap:12px;border-top:1px solid var(--line);margin-top:26px;padding:10px 0 16px;color:var(--soft);font-size:10.5px}\r\n" +
                     "@media (max-width:640px){.pad,.aHead,.aTitle{padding-left:18px;padding-right:18px}.verdict,.figs{margin-left:18px;margin-right:18px}.ba{grid-template-columns:1fr}.ba .arrow{display:none}.aHead{flex-direction:column;align-items:flex-start}.meta{text-align:left}}\r\n" +
                     "@page{size:A4;margin:10mm}\r\n@media print{.noprint{display:none!important}body{background:#fff;padding:0}.sheet{border:0;border-radius:0;max-width:none}}\r\n*{-webkit-print-color-adjust:exact;print-color-adjust:exact}\r\ntr,li,.fig,.box,.reco,.verdict{break-inside:avoid}h2.sec{break-after:avoid}\r\n" +
                     "</style></head><body>");
            // The toolbar carries the noprint class, which the print media rule hides, so the
            // button never appears on paper or in a PDF.
            o.Append("<div class=\"tools noprint\"><button onclick=\"window.print()\">🖨 Imprimer / Enregistrer en PDF</button></div><div class=\"sheet\">");
            o.Append("<div class=\"aHead\"><div class=\"brand\">");
            if (!string.IsNullOrEmpty(logoDataUri)) o.Append("<img class=\"logo\" alt=\"\" src=\"" + logoDataUri + "\">");
            // The number in the header is built from the start time, e.g. a start at 14:05 gives a
            // number ending in "-1405"; the long date under it uses fr-CA month names.
            o.Append("<div><b>BellaLix</b><span>Disk Cloner · Clone de sauvetage</span></div></div><div class=\"meta\"><b class=\"num\">N° " +
                     E(Started.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)) + "</b>" + E(Started.ToString("d MMMM yyyy · HH 'h' mm", Fr)) +
                     "<br>Poste : " + E(Machine) + "</div></div>");
            string what = Source != null ? ("Disque " + Source.Number + " · " + Source.DisplayName) : "Disque abîmé";
            // The subtitle line stays empty when Source is null. Otherwise the serial number is
            // appended only when it is not empty.
            o.Append("<div class=\"aTitle\"><h3>" + E(what) + "</h3><p>" + E(Source != null ? Source.BusTypeName + " · " + Source.SizeFormatted + (Source.SerialNumber.Length > 0 ? " · série " + Source.SerialNumber : "") : "") + "</p></div>");
            o.Append("<div class=\"verdict " + verdict + "\"><div class=\"vic\">" + vic + "</div><div><h3>" + E(Title) + "</h3><p>" + E(Detail) + "</p></div></div>");
            o.Append("<div class=\"figs\"><div class=\"fig k\"><b class=\"num\">" + E(PercentCopied.ToString("0.0", Fr)) + " %</b><span>copié (" + E(Sz(ReadBytes)) + ")</span></div>");
            // The unread figure turns green only when both ErrorBytes and UnreadBytes are zero.
            // Otherwise it takes the warning colour even if just one of them is non-zero.
            o.Append("<div class=\"fig" + ((ErrorBytes == 0 && UnreadBytes == 0) ? " k" : " w") + "\"><b class=\"num\">" + E(Sz(UnreadBytes)) + "</b><span>non lu (" + Zones.Count + " zone(s))</span></div>");
            // Closes the figures row and opens the padded body wrapper, which is closed again in
            // the footer string.
            o.Append("<div class=\"fig\"><b class=\"num\">" + E(Dur(Ended - Started)) + "</b><span>durée totale</span></div></div><div class=\"pad\">");
            // A missing source or destination shows "Disque ?" with empty name and size, instead
            // of failing.
            o.Append("<h2 class=\"sec\">Disques</h2><div class=\"ba\"><div class=\"box\"><h4>Source (lecture seule)</h4><ul><li>Disque " +
                     (Source != null ? Source.Number.ToString() : "?") + " <span class=\"chip c-info\">" + E(Source != null ? Source.SizeFormatted : "") + "</span></li></ul></div>" +
                     "<div class=\"arrow\">→</div><div class=\"box\"><h4>Destination (écrasée)</h4><ul><li>Disque " +
                     (Target != null ? Target.Number.ToString() : "?") + " · " + E(Target != null ? Target.DisplayName : "") + " <span class=\"chip c-info\">" + E(Target != null ? Target.SizeFormatted : "") + "</span></li></ul></div></div>");

            o.Append("<h2 class=\"sec\">Déroulement</h2><table class=\"t\">");
            o.Append("<tr><td>Passes sur les zones difficiles</td><td>" + E(PassNote) + "</td></tr>");
            o.Append("<tr><td>Pauses dues à la chaleur</td><td>" + HeatPauses + "</td></tr>");
            // Unlike the text report, the table always has a temperature row and ignores
            // NoTemperature.
            o.Append("<tr><td>Température maximale relevée</td><td>" + (MaxTemp != null ? E(MaxTemp.Value.ToString("0", Fr)) + " °C" : "non annoncée") + "</td></tr>");
            if (IdentityNote.Length > 0) o.Append("<tr><td>Signature de la copie</td><td>" + E(IdentityNote) + "</td></tr>");
            o.Append("</table>");

            o.Append("<h2 class=\"sec\">Zones illisibles</h2>");
            if (Zones.Count == 0)
                o.Append("<div class=\"reco\">Aucune.</div>");
            else
            {
                o.Append("<table class=\"t\">");
                // The counter is incremented before the comparison, so exactly the first 200 zones
                // become rows.
                int shown = 0;
                foreach (var z in Zones)
                {
                    if (++shown > 200) break;  // a 4 TB disk can hold thousands; keep the page usable
                    o.Append("<tr><td>À " + E(Sz(z.Offset)) + " du début<small>" + E(z.Where) + "</small></td><td>" + E(Sz(z.Length)) + "</td></tr>");
                }
                o.Append("</table>");
                // Tells how many were left out: with 250 zones the note reads "50 zone(s) de
                // plus".
                if (Zones.Count > 200)
                    o.Append("<div class=\"reco\">" + (Zones.Count - 200) + " zone(s) de plus : voir la carte enregistrée par le logiciel.</div>");
            }

            // The advice looks only at Perfect and Completed. A copy that never started therefore
            // gets the same advice as an interrupted one.
            o.Append("<h2 class=\"sec\">Suite conseillée</h2><div class=\"reco\">" +
                     E(Perfect ? "Vérifier la copie (ouvrir le disque dans l'Explorateur), puis réparer ou déployer à partir de la copie, jamais à partir du disque abîmé."
                       : (Completed ? "Travailler uniquement sur la copie : réparer le système de fichiers de la copie, ou lancer la Récupération de données sur la copie. Les fichiers placés dans les zones illisibles sont partiels ou perdus."
                       : "Reprendre la copie pour terminer. Ne réparez rien tant que la copie n'est pas finie.")) + "</div>");
            o.Append("<div class=\"sign\"><div>Technicien</div><div>Date</div></div>");
            // The closing tags end the padded wrapper, the sheet and the document, matching the
            // divs opened earlier.
            o.Append("<div class=\"foot\"><span>Les zones illisibles sont remplies de zéros sur la copie. Ce rapport décrit ce qui a été mesuré le jour de l'intervention.</span><span>Disk Cloner BellaLix</span></div></div></div></body></html>");
            return o.ToString();
        }
    }
}
