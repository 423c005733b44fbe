/*
 * Vets and prepares a user-chosen set of target disks for a disk-to-disk clone series or an image
 * deployment, and returns the disks that may start. It returns null when the batch is abandoned
 * before any target is prepared; once preparation has begun it returns a list instead, which may
 * be empty. The steps run in a fixed order. First comes a shrink analysis for targets smaller than
 * the source, so the confirmation dialog can describe it. Then come the confirmation, a health
 * check and an identity recheck, parallel preparation, a second identity check, and finally the
 * shrink itself. The MultiCtx carries shared state across series, notably ShrinkBase, which later
 * calls reuse.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DiskCloner
{
    public static partial class Program
    {
        #region Ecran multi-clonage

        private static async Task<List<DiskInfo>> PrepareMultiTargetsAsync(MultiCtx c, List<DiskInfo> chosen)
        {
            // When _multiSkipPrep is set, every later check is bypassed and a copy of the chosen
            // list is returned, so the caller can change it without touching the original.
            if (_multiSkipPrep) return new List<DiskInfo>(chosen);

            var lines = new List<string>();
            foreach (DiskInfo d in chosen)
                lines.Add("   • Disque " + d.Number + " — " + d.DisplayName + " (" + d.SizeFormatted + (string.IsNullOrEmpty(d.SerialNumber) ? "" : ", N° " + d.SerialNumber.Trim()) + ")");
            string verb = c.Deploy
                ? "déployer l'image « " + Path.GetFileName(c.ImagePath) + " » vers"
                : "cloner le disque " + c.Source.Number + " (" + c.Source.DisplayName + ") vers";

            // Cibles plus petites que la source (seulement pour un clonage disque à disque).
            var smaller = new List<DiskInfo>();
            // A deployment writes an image rather than a source disk, so no target is compared
            // against the source size and the shrink logic never runs.
            if (!c.Deploy)
                foreach (DiskInfo d in chosen)
                    if (d.Size < c.Source.Size) smaller.Add(d);

            // A null analysis at the end means there is nothing to shrink. It stays null when
            // there are no smaller disks, when a base shrink already exists, or when Analyze
            // reports that no shrink is needed.
            ShrinkPlan analysis = null;
            string shrinkText = "";
            if (smaller.Count > 0) {
                string error = "";
                // If an earlier series already shrank the source, nothing is re-analysed. Each
                // smaller disk is only checked against that existing plan, and every failure is
                // collected into one message.
                if (c.ShrinkBase != null && c.ShrinkBase.Applied) {
                    // La source est déjà réduite pour cette série : chaque cible doit tenir dessus.
                    foreach (DiskInfo d in smaller) {
                        ShrinkPlan plan = ShrinkClone.ForTarget(c.ShrinkBase, (long)d.Size);
                        if (plan.Error.Length > 0) error += "Disque " + d.Number + " : " + plan.Error + "\n";
                    }
                } else if (c.ActiveRows > 0) {
                    // While copies are reading the source its partition cannot be resized. Any
                    // smaller target therefore rejects the whole request.
                    error = "Un disque plus petit que la source demande de réduire la partition Windows de la source, ce qui ne peut se faire qu'ENTRE deux séries de copies (les copies en cours lisent la source). Attendez que les copies en cours soient terminées, puis ajoutez ce disque.";
                } else {
                    // The analysis targets the smallest of the smaller disks. For example, with a
                    // 500 GB source and targets of 480 GB and 240 GB, minSz becomes 240 GB and one
                    // shrink covers both.
                    long minSz = (long)smaller[0].Size;
                    foreach (DiskInfo d in smaller)
                        if ((long)d.Size < minSz) minSz = (long)d.Size;
                    // The wait cursor is cleared in finally, so it never stays stuck if Analyze
                    // throws.
                    Mouse.OverrideCursor = Cursors.Wait;
                    try {
                        analysis = await Task.Run(() => ShrinkClone.Analyze(c.Source, minSz));
                    } finally {
                        Mouse.OverrideCursor = null;
                    }
                    if (analysis.Error.Length > 0) {
                        error = analysis.Error;
                    } else if (!analysis.Needed) {
                        analysis = null;
                    } else {
                        shrinkText = "\n\n↘ Au moins un disque est plus petit que la source : la partition Windows de la source"
                            + (analysis.WinLetter.Length > 0 ? " (" + analysis.WinLetter + ":)" : "")
                            + " sera réduite TEMPORAIREMENT de " + PartitionInfo.FormatBytes((ulong)analysis.OldWinBytes)
                            + " à " + PartitionInfo.FormatBytes((ulong)analysis.NewWinBytes)
                            + " (données conservées, opération officielle de Windows), puis remise à sa taille d'origine quand toutes les copies de la série sont terminées."
                            + (analysis.Warning.Length > 0 ? "\n" + analysis.Warning : "");
                    }
                }
                // Any size error stops here, before the confirmation and before any write.
                if (error.Length > 0) {
                    ShowResultDialog("error", "Disque de destination trop petit", error.Trim() + "\n\nRien n'a été modifié. Retirez ce disque de la sélection ou choisissez un disque plus grand.");
                    return null;
                }
            }

            if (!ShowConfirmDialog("Confirmer", "Vous êtes sur le point de " + verb
                + (chosen.Count > 1 ? " ces " + chosen.Count + " disques" : " ce disque")
                + (c.Running ? " (les copies en cours ne sont pas touchées)" : ", en même temps")
                + " :\n\n" + string.Join("\n", lines.ToArray()) + shrinkText
                + "\n\nTOUTES LES DONNÉES de " + (chosen.Count > 1 ? "ces disques" : "ce disque")
                + " seront définitivement perdues. Cette action est irréversible. Continuer ?")) {
                return null;
            }

            // The source is health-checked only for a clone that has no copies running. During a
            // deployment there is no source disk, and while copies run the source was already in
            // use.
            var health = new List<KeyValuePair<string, DiskInfo>>();
            if (!c.Deploy && !c.Running)
                health.Add(new KeyValuePair<string, DiskInfo>("Source", c.Source));
            foreach (DiskInfo d in chosen)
                health.Add(new KeyValuePair<string, DiskInfo>("Destination " + d.Number, d));
            // The disk rescan is started before the health check so that the two run concurrently.
            // Its result is awaited only afterwards.
            Task<List<DiskInfo>> rescan = Task.Run(() => DiskService.GetDisks());
            if (!await CheckDisksHealthBeforeCloneAsync(health)) return null;

            // Les numéros de disque ont pu changer pendant la confirmation : revérifier l'identité.
            List<DiskInfo> current = await AwaitOrTimeout(rescan, 20, null);
            // A null rescan result means the list could not be reread. The batch is abandoned,
            // since identities cannot be confirmed.
            if (current == null) {
                ShowResultDialog("error", "Disques illisibles", "Impossible de relire la liste des disques pour vérifier leur identité. Rien n'a été écrit : réessayez.");
                return null;
            }
            var changed = new List<string>();
            var toCheck = new List<DiskInfo>(chosen);
            if (!c.Deploy && !c.Running) toCheck.Add(c.Source);
            foreach (DiskInfo d in toCheck) {
                DiskInfo now = null;
                // Disks are matched by number. If several entries share a number, the last one
                // wins.
                foreach (DiskInfo x in current)
                    if (x.Number == d.Number) now = x;
                // A missing number, or a number now carried by a different disk, stops the whole
                // batch.
                if (now == null || !SameDiskIdentity(now, d))
                    changed.Add("Disque " + d.Number + " (" + d.DisplayName + ") : " + (now == null ? "n'est plus branché." : "le numéro est maintenant porté par un AUTRE disque (" + now.DisplayName + ", " + now.SizeFormatted + ")."));
            }
            if (changed.Count > 0) {
                ShowResultDialog("error", "Un disque a changé", "Les disques ont été débranchés ou remplacés depuis la sélection. Par sécurité RIEN n'a été écrit :\n\n" + string.Join("\n", changed.ToArray()) + "\n\nRouvrez la sélection pour choisir les bons disques.");
                return null;
            }

            // Préparation de toutes les cibles en parallèle.
            var ready = new List<DiskInfo>();
            var failures = new List<string>();
            var pending = new List<KeyValuePair<DiskInfo, Task<string>>>();
            foreach (DiskInfo d in chosen) {
                uint dn = d.Number;
                // A disk already claimed by a running copy is reported as a failure and is not
                // prepared. Only the other disks proceed.
                if (DiskInUse(c, dn, null)) {
                    failures.Add("Disque " + dn + " : déjà utilisé par une copie en cours.");
                } else {
                    // The preparations are all started before any is awaited, so they run in
                    // parallel. A lapsed wait yields the given message, which is then treated like
                    // any other preparation error.
                    Task<string> prep = AwaitOrTimeout(Task.Run(() => PrepareTargetDisk(c, dn)), 45, "délai dépassé : le disque ne répond pas");
                    pending.Add(new KeyValuePair<DiskInfo, Task<string>>(d, prep));
                }
            }
            foreach (KeyValuePair<DiskInfo, Task<string>> p in pending) {
                // An empty string from preparation means success. Anything else is reported per
                // disk.
                string err = await p.Value;
                if (err.Length > 0) failures.Add("Disque " + p.Key.Number + " : " + err);
                else ready.Add(p.Key);
            }
            // Partial failure does not stop the batch. The disks that succeeded continue, and the
            // dialog says so.
            if (failures.Count > 0)
                ShowResultDialog("error", "Impossible de préparer certains disques", string.Join("\n", failures.ToArray()) + (ready.Count > 0 ? "\n\nLes autres disques sont lancés." : ""));

            if (ready.Count > 0) {
                List<DiskInfo> after = await AwaitOrTimeout(Task.Run(() => DiskService.GetDisks()), 20, null);
                var replaced = new List<string>();
                // The loop iterates over a copy because ready is modified inside it.
                foreach (DiskInfo d in new List<DiskInfo>(ready)) {
                    DiskInfo now = null;
                    if (after != null)
                        foreach (DiskInfo x in after)
                            if (x.Number == d.Number) now = x;
                    // If the list cannot be reread, every prepared disk is dropped, since no
                    // identity can be confirmed.
                    if (after == null || now == null || !SameDiskIdentity(now, d)) {
                        ready.Remove(d);
                        replaced.Add("Disque " + d.Number + " (" + d.DisplayName + ") : débranché ou remplacé pendant la préparation — non lancé.");
                        // A release is attempted only when the number still exists after the
                        // rescan. When the disk is gone, or the list is unreadable, nothing is
                        // released.
                        if (now != null) {
                            uint wn = d.Number;
                            await AwaitOrTimeout(Task.Run(() => ReleaseTargetDisk(c, wn)), 30, "");
                        }
                    }
                }
                if (replaced.Count > 0)
                    ShowResultDialog("error", "Un disque a changé", string.Join("\n", replaced.ToArray()));
            }

            bool needsShrink = false;
            // The shrink is applied only if at least one smaller disk survived preparation.
            // Otherwise the source is left untouched.
            foreach (DiskInfo d in ready)
                if (smaller.Contains(d)) needsShrink = true;
            if (analysis != null && needsShrink) {
                string shrinkError;
                Mouse.OverrideCursor = Cursors.Wait;
                try {
                    shrinkError = await Task.Run(() => ShrinkClone.Apply(analysis));
                } finally {
                    Mouse.OverrideCursor = null;
                }
                // If the shrink fails, the source is restored, and every smaller disk that was
                // ready is released and dropped. Larger disks stay ready and still start.
                if (shrinkError.Length > 0) {
                    string restoreError = await Task.Run(() => ShrinkClone.RestoreSource(analysis));
                    foreach (DiskInfo d in smaller) {
                        if (!ready.Contains(d)) continue;
                        uint un = d.Number;
                        await AwaitOrTimeout(Task.Run(() => ReleaseTargetDisk(c, un)), 30, "");
                        ready.Remove(d);
                    }
                    ShowResultDialog("error", "Réduction impossible", shrinkError + (restoreError.Length > 0
                        ? "\n\n⚠ La partition du disque source n'a pas pu être remise à sa taille d'origine (" + restoreError + ") : agrandissez-la avec le Gestionnaire de disques."
                        : "\n\nLe disque source est resté inchangé. Les disques plus petits n'ont pas été lancés."));
                } else {
                    // The applied plan is stored on the context. Later series then take the
                    // ForTarget branch above instead of shrinking again.
                    c.ShrinkBase = analysis;
                    var tooSmall = new List<string>();
                    foreach (DiskInfo d in smaller) {
                        if (!ready.Contains(d)) continue;
                        // Each smaller disk is rechecked against the applied plan. Any disk that
                        // still does not fit is released and left out of the returned list.
                        ShrinkPlan plan = ShrinkClone.ForTarget(analysis, (long)d.Size);
                        if (plan.Error.Length == 0) continue;
                        ready.Remove(d);
                        tooSmall.Add("Disque " + d.Number + " : " + plan.Error);
                        uint tn = d.Number;
                        await AwaitOrTimeout(Task.Run(() => ReleaseTargetDisk(c, tn)), 30, "");
                    }
                    if (tooSmall.Count > 0)
                        ShowResultDialog("error", "Disque trop petit", string.Join("\n", tooSmall.ToArray()) + "\n\nCes disques n'ont pas été lancés.");
                }
            }
            return ready;
        }

        #endregion
    }
}
