/*
 * Tells whether a tenant stamps CFDI invoices in test mode by reading its stored flag. It also
 * recognizes an already issued CFDI as a test one from its metadata.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Services.Facturacion
{
    public class AmbienteTimbradoCfdiService : IAmbienteTimbradoCfdiService
    {
        private readonly ApplicationDbContext context;

        public AmbienteTimbradoCfdiService(ApplicationDbContext context)
        {
            this.context = context;
        }

        public async Task<bool> UsaPruebasAsync(Guid inquilinoId, CancellationToken cancellationToken = default)
        {
            bool? usaPruebas = await context.Inquilinos
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .Select(x => x.TimbradoCfdiPruebas)
                .SingleOrDefaultAsync(cancellationToken);

            // A null result raises KeyNotFoundException naming the tenant id instead of defaulting
            // to false.
            if (!usaPruebas.HasValue)
                throw new KeyNotFoundException($"No se encontro el inquilino {inquilinoId}.");

            return usaPruebas.Value;
        }

        public static bool CfdiFueEmitidoEnPruebas(CFDImetadata? metadata)
        {
            if (metadata == null)
                return false;

            // Serie "prueba" in any case, or Comentarios such as "Prueba de timbrado", counts as a
            // test. Null metadata or null Comentarios counts as not a test.
            return string.Equals(metadata.Serie, "PRUEBA", StringComparison.OrdinalIgnoreCase)
                || metadata.Comentarios?.StartsWith("PRUEBA", StringComparison.OrdinalIgnoreCase) == true;
        }
    }
}
