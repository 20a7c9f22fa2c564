/*
 * Hangfire job that moves OCR jobs to the queue of the node OcrCola.Preferido picks, using the
 * same node list and database clock as OcrQueueRouter. Pending jobs on any other queue are
 * re-enqueued there. Jobs stuck in Processing for more than 15 minutes are re-enqueued, or marked
 * failed once Attempts reaches 3, unless the node holding them still counts as alive. Entity
 * changes from both passes are saved in a single SaveChanges at the end, and only when something
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.States;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Server.Services.Ocr
{
    /// <summary>
    /// Lleva los trabajos OCR a la cola del nodo preferido: mueve los pendientes que esperan en otra
    /// cola y rescata los que se quedaron procesando en un nodo que ya no late.
    /// Hangfire no cambia la cola de un job ya encolado, así que se borra y se encola otro apuntando a
    /// la nueva cola. El nombre de la cola se compone en <see cref="OcrCola.NombreCola"/>.
    /// </summary>
    public class OcrQueueSweeper
    {
        private readonly ApplicationDbContext _db;
        private readonly IBackgroundJobClient _backgroundJobs;
        private readonly IOcrQueueRouter _router;
        private readonly ILogger<OcrQueueSweeper> _logger;

        public OcrQueueSweeper(
            ApplicationDbContext db,
            IBackgroundJobClient backgroundJobs,
            IOcrQueueRouter router,
            ILogger<OcrQueueSweeper> logger)
        {
            _db = db;
            _backgroundJobs = backgroundJobs;
            _router = router;
            _logger = logger;
        }

        /// <summary>
        /// Overlapping runs wait up to 55 s for the lock instead of working the same rows at once.
        /// A failed run is not retried by Hangfire.
        /// </summary>
        [DisableConcurrentExecution(timeoutInSeconds: 55)]
        [AutomaticRetry(Attempts = 0)]
        public async Task SweepAsync()
        {
            var nodos = await _router.NodosAsync();
            // Without nodes, or without a node that Preferido picks, the sweep changes nothing.
            if (nodos.Count == 0)
                return;

            var ahora = await _router.AhoraDbAsync();
            var preferido = OcrCola.Preferido(nodos, ahora);
            if (preferido == null)
                return;
            var colaPreferida = preferido.QueueName ?? OcrCola.NombreCola(preferido.MachineName);

            var movidos = 0;
            var rescatados = 0;
            var fallidos = 0;
            var reencolados = new List<ShippingLabelOcrJob>();

            // Pendientes asignados a otra cola distinta de la preferida: se mueven.
            var pendingTrabados = await _db.ShippingLabelOcrJobs
                .Where(x => x.Status == ShippingLabelOcrJobStatus.Queued && x.AssignedQueue != colaPreferida)
                .ToListAsync();
            foreach (var job in pendingTrabados)
            {
                Reencolar(job, colaPreferida);
                reencolados.Add(job);
                movidos++;
            }

            // Processing que empezó hace más de 15 min: si su nodo ya no late, se reencola o, agotados
            // los reintentos, se marca con error.
            var limite = ahora.AddMinutes(-OcrCola.ProcesandoHuerfanoMinutos);
            var processingColgados = await _db.ShippingLabelOcrJobs
                .Where(x => x.Status == ShippingLabelOcrJobStatus.Processing && x.StartedAtUtc < limite)
                .ToListAsync();
            foreach (var job in processingColgados)
            {
                // The owner is looked up by ProcessedBy among the current nodes. A job whose owner
                // still counts as alive is left alone however long it runs.
                var dueñoVigente = nodos.FirstOrDefault(n => n.MachineName == job.ProcessedBy);
                if (OcrCola.EstaVivo(dueñoVigente, ahora))
                    continue; // el que lo tiene en mano sigue vivo; espera a que termine

                // Attempts is only read here, never incremented. At 3 or more the job fails; below
                // that it goes back to Pending.
                if (job.Attempts >= OcrCola.MaxIntentos)
                {
                    job.Status = ShippingLabelOcrJobStatus.Failed;
                    job.Progress = 100;
                    job.Stage = "Error";
                    job.ErrorMessage = $"El nodo {job.ProcessedBy} se desconectó durante el procesamiento y se agotaron los reintentos.";
                    // CompletedAtUtc takes this server's clock, not ahora.
                    job.CompletedAtUtc = DateTime.UtcNow;
                    fallidos++;
                }
                else
                {
                    job.Status = ShippingLabelOcrJobStatus.Queued;
                    job.Progress = 5;
                    job.Stage = "Reencolada (el nodo se desconectó)";
                    job.StartedAtUtc = null;
                    job.ErrorMessage = null;
                    // The status fields are reset first, and the entity is saved with them at the
                    // end of the sweep.
                    Reencolar(job, colaPreferida);
                    reencolados.Add(job);
                    rescatados++;
                }
            }

            if (movidos + rescatados + fallidos > 0)
            {
                // A single save covers every row changed by both loops. The Hangfire jobs created
                // by Reencolar stay parked until this save succeeds, and are enqueued after it.
                try
                {
                    await _db.SaveChangesAsync();
                }
                catch
                {
                    foreach (var job in reencolados)
                        _backgroundJobs.Delete(job.HangfireJobId);
                    throw;
                }
                foreach (var job in reencolados)
                    _backgroundJobs.ChangeState(job.HangfireJobId, new EnqueuedState(colaPreferida), ScheduledState.StateName);
                _logger.LogInformation("OcrQueueSweeper: {Movidos} movidos a {Cola}, {Rescatados} rescatados, {Fallidos} marcados con error",
                    movidos, colaPreferida, rescatados, fallidos);
            }
        }

        private void Reencolar(ShippingLabelOcrJob job, string cola)
        {
            // Deletes the previous Hangfire job when one is recorded. A failed delete is only
            // logged, and a new job is created anyway.
            if (!string.IsNullOrEmpty(job.HangfireJobId))
            {
                try { _backgroundJobs.Delete(job.HangfireJobId); }
                catch (Exception ex) { _logger.LogWarning(ex, "OcrQueueSweeper: no se pudo borrar el job Hangfire {Id}", job.HangfireJobId); }
            }

            // The new job calls ProcessAsync with the job id and null. It is created parked and the
            // caller moves it to the target queue after saving. Its id and the queue are written to
            // the entity, which the caller saves.
            job.HangfireJobId = _backgroundJobs.Create<IShippingLabelOcrJobProcessor>(
                p => p.ProcessAsync(job.Id, null),
                new ScheduledState(DateTime.MaxValue));
            job.AssignedQueue = cola;
        }
    }
}
