using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DiskCloner {
    public static partial class Program {

// Panneau d'activité : placé en tête de la colonne de navigation, il liste les opérations
// en cours, en attente et terminées (rendu par ActRender, rafraîchi chaque seconde par ActTick).
static void InitActivityPanel() {
    _actHost = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(8, 10, 8, 4) };
    Panel nav = LogicalTreeHelper.GetParent(_navHome) as Panel;
    if (nav != null) nav.Children.Insert(0, _actHost);
    _actTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    _actTimer.Tick += delegate { ActTick(); };
}

// Nouvelle opération dans le panneau (en attente d'une place si queued).
static ActivityItem ActBegin(string kind, DiskInfo disk, CloneProgressState state, long totalBytes, bool queued) {
    ActivityItem a = new ActivityItem {
        Kind = kind, Disk = disk, Progress = state, TotalBytes = totalBytes,
        State = queued ? ActState.Queued : ActState.Running
    };
    if (queued) a.QueuePos = _acts.Count(delegate (ActivityItem x) { return x.State == ActState.Queued; }) + 1;
    _acts.Add(a);
    ActRender();
    return a;
}

// Fin d'une opération : état final et détail affiché sur sa carte.
static void ActFinish(ActivityItem a, ActState state, string detail) {
    if (a == null) return;
    a.State = state;
    a.Ended = DateTime.Now;
    a.Detail = detail ?? "";
    ActRender();
}

// Détail d'une copie réussie : débit moyen, et vérification s'il y en a eu une.
static string ActDoneDetail(double avgMBs, bool verified) {
    string s = avgMBs > 0 ? "Moyenne " + avgMBs.ToString("0") + " Mo/s" : "";
    if (verified) s += (s.Length > 0 ? " · " : "") + "vérifié";
    return s;
}

// Retire les opérations terminées dont le disque n'est plus branché.
static void ActPurgeAbsent() {
    int n = _acts.RemoveAll(delegate (ActivityItem x) {
        return x.State != ActState.Running && x.State != ActState.Queued && x.Disk != null
            && !_allDisks.Any(delegate (DiskInfo d) { return d.Number == x.Disk.Number && d.IdentityKey == x.Disk.IdentityKey; });
    });
    if (n > 0) ActRender();
}

// Disques débranchés : leurs opérations terminées quittent le panneau (« À retirer »).
static void ActRemoveDisks(List<DiskInfo> removed) {
    if (removed == null || removed.Count == 0) return;
    int n = _acts.RemoveAll(delegate (ActivityItem x) {
        return x.State != ActState.Running && x.State != ActState.Queued && x.Disk != null
            && removed.Any(delegate (DiskInfo d) { return d.Number == x.Disk.Number; });
    });
    if (n > 0) ActRender();
}
        } // end class Program
} // end namespace DiskCloner
