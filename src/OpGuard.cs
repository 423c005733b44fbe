using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DiskCloner
{
    // R.8 : gardien de bord commun aux opérations de longue durée. Il attend
    // une tâche en PUMPANT le dispatcheur WPF (await), donc l'interface reste
    // active pendant que l'opération tourne ; et il surveille l'opération :
    //  - le disque a disparu (ou plus aucune donnée ne remonte),
    //  - l'opération ne progresse plus depuis stallSeconds.
    // En cas de perte, il appelle Cancel() (qui doit couper tout ce que la
    // tâche utilise : processus lancés, fichiers) puis laisse un court délai
    // de grâce (graceSeconds) à la tâche pour terminer ; au-delà, il rend la
    // main avec un échec construit par Failure(message) pour qu'aucun
    // Cleanup ne se déclenche sur une tâche encore vivante.
    public static class OpGuard
    {
        public static async Task<T> Await<T>(
            Task<T> task,
            Func<bool> lost,
            Func<long> progress,
            Action cancel,
            double graceSeconds,
            double stallSeconds,
            Func<string, T> failure)
        {
            DateTime graceDeadline = DateTime.MinValue;
            long lastBytes = progress == null ? -1L : progress();
            DateTime lastChange = DateTime.UtcNow;
            string reason = null;
            while (!task.IsCompleted)
            {
                // Checks every 250 ms, and awaiting keeps the WPF dispatcher pumping between
                // checks.
                await Task.WhenAny(task, Task.Delay(250));
                if (task.IsCompleted) { break; }
                // Once a reason is set, lost and progress are not read again and cancel runs only
                // once.
                if (reason == null)
                {
                    if (lost != null && lost()) { reason = "Le disque a été débranché ou ne répond plus : l'opération a été arrêtée."; }
                    else if (progress != null)
                    {
                        long b = progress();
                        // A negative count counts as movement, so it never causes a stall. With
                        // stallSeconds 30, an unchanged count for over 30 s stops the operation.
                        if (b < 0 || b != lastBytes) { lastBytes = b; lastChange = DateTime.UtcNow; }
                        else if (stallSeconds > 0 && (DateTime.UtcNow - lastChange).TotalSeconds > stallSeconds)
                        {
                            reason = "Le disque ne répond plus (aucune donnée n'a avancé depuis " + (int)stallSeconds + " secondes) : l'opération a été arrêtée.";
                        }
                    }
                    if (reason != null)
                    {
                        graceDeadline = DateTime.UtcNow;
                        // Errors from cancel are swallowed so the grace timer still runs.
                        if (cancel != null) { try { cancel(); } catch { } }
                    }
                }
                else if ((DateTime.UtcNow - graceDeadline).TotalSeconds > graceSeconds)
                {
                    return failure(reason);
                }
            }
            // A task that ends during the grace period still returns its own result or throws its
            // own exception.
            return await task;
        }
    }
}
