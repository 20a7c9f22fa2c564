/*
 * Reads the payment receipt ids linked to one invoice without change tracking, and drops any id
 * that a metadata row marks as cancelled.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.CFDI;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class FacturaController : ControllerBase
{
    private async Task<List<Guid>> ObtenerPagosIdDeFacturaUUID(Guid facturaId)
    {
        return await context
            .CFDIPagoRelaciones
            .AsNoTracking()
            .Where(x => x.FacturaUUID == facturaId)
            .Select(x => x.PagoComprobanteId)
            .Distinct()
            .Where(pagoId => !context.CFDImetadata.Any(
                m => m.ComprobanteId == pagoId && m.Cancelada))
            .Take(10)
            .ToListAsync();
    }
}
