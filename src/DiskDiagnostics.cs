using System;
using System.Diagnostics;

namespace DiskCloner
{
    // FR : Bilan complet d'un disque : santé Windows + indicateurs S.M.A.R.T.
    //      bruts + test de surface + analyse croisée. Un seul appel pour
    //      alimenter l'écran de diagnostic.
    public sealed class DiskDiagnostics
    {
        public DiskHealthInfo Health;
        public SmartRawInfo Raw;
        public SurfaceTestResult Surface;
        public HealthAnalysis Analysis;

        // FR : Point d'entrée sans budget ni progression.
        public static DiskDiagnostics Run(DiskInfo disk, int surfaceRegions)
        {
            // Uses a 20-second surface budget.
            return Run(disk, surfaceRegions, 20, null);
        }

        // FR : surfaceRegions = 0 désactive le test de surface (rapide).
        //      budgetSeconds borne le test de surface dans le temps.
        //      progress reçoit (étape, fraction 0..1 ou -1 si indéterminée,
        //      libellé).
        public static DiskDiagnostics Run(DiskInfo disk, int surfaceRegions,
                                          int budgetSeconds, Action<int, double, string> progress = null)
        {
            DiskDiagnostics r = new DiskDiagnostics();

            // Steps are numbered 0 to 3 in order. Step 2 is reported only when the surface test
            // runs.
            if (progress != null) progress(0, -1, "Lecture de la santé selon Windows…");
            r.Health = DiskHealth.Read(disk.Number, disk.BusType);

            if (progress != null) progress(1, -1, "Lecture des indicateurs S.M.A.R.T. du disque…");
            r.Raw = SmartRaw.Read(disk.Number, disk.BusType);

            // The surface test runs only when regions are requested, the disk is online and its
            // size is nonzero. Otherwise Surface stays null.
            if (surfaceRegions > 0 && !disk.IsOffline && disk.Size > 0UL)
            {
                if (progress != null) progress(2, 0, "Test de lecture : 0 zone sur " + surfaceRegions);
                // The clock starts just before the test, so the seconds shown in each label count
                // only the surface reads.
                Stopwatch clock = Stopwatch.StartNew();
                // A total of zero reports fraction 0 instead of dividing by zero. For example, 3
                // of 12 zones reports 0.25.
                r.Surface = SurfaceTest.Run(disk.Number, (long)disk.Size, surfaceRegions, budgetSeconds,
                    delegate(int done, int total)
                    {
                        // Le libellé porte le temps écoulé ET le budget, pour
                        // que l'opérateur voie clairement que l'arrêt tient
                        // à la durée et non à un échec du test.
                        if (progress != null) progress(2,
                            total > 0 ? (double)done / total : 0,
                            "Test de lecture : zone " + done + " sur " + total +
                            " · " + (int)clock.Elapsed.TotalSeconds + " s sur " + budgetSeconds + " s au plus");
                    });
            }

            if (progress != null) progress(3, -1, "Analyse croisée des résultats…");
            // Surface is null here whenever the test was skipped.
            r.Analysis = HealthAnalyzer.FromSources(r.Health, r.Raw, r.Surface, disk.Size);
            return r;
        }
    }
}
