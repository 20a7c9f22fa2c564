/*
 * Reads the OcrNodes rows and the database's UTC clock, and passes both to OcrCola.Preferido to
 * name the queue OCR work should go to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Helpers;
using Brimezo.Shared.Models.Ocr;

namespace Brimezo.Server.Services.Ocr
{
    /// <summary>Lecturas sobre <c>OcrNodes</c> y de la hora de la propia base, para comparar con ella y no
    /// con la hora de este servidor. Solo lecturas: la fila la escribe el heartbeat de
    /// <see cref="OcrNodeCoordinator"/>.</summary>
    public class OcrQueueRouter : IOcrQueueRouter
    {
        private readonly ApplicationDbContext _db;

        public OcrQueueRouter(ApplicationDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Uses the database clock because heartbeats are stamped with GETUTCDATE, so liveness is
        /// judged on one clock regardless of this server's time.
        /// </summary>
        public Task<DateTime> AhoraDbAsync(CancellationToken ct = default) =>
            _db.Database.SqlQuery<DateTime>($"SELECT GETUTCDATE() AS [Value]").SingleAsync(ct);

        public Task<List<OcrNode>> NodosAsync(CancellationToken ct = default) =>
            _db.OcrNodes.AsNoTracking().ToListAsync(ct);

        public async Task<string?> ColaPreferidaAsync(CancellationToken ct = default)
        {
            var nodos = await NodosAsync(ct);
            if (nodos.Count == 0)
                return null;

            var preferido = OcrCola.Preferido(nodos, await AhoraDbAsync(ct));
            // Returns null when there are no nodes or Preferido picks none. A chosen node with a
            // null QueueName gets the name rebuilt from its machine name, the same way the
            // heartbeat builds it.
            return preferido == null ? null : preferido.QueueName ?? OcrCola.NombreCola(preferido.MachineName);
        }
    }
}
