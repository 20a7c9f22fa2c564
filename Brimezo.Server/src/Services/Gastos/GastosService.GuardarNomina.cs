/*
 * Saves the assignment of a payroll receipt for one tenant. Validation runs first, before the
 * transaction opens; inside it, the existing row is found by tenant and receipt, then created or
 * overwritten. The receipt id is returned.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Gastos;

namespace Brimezo.Server.Services.Gastos;
public partial class GastosService
{
    public async Task<Guid> GuardarNominaAsync(Guid tenant, GastoNominaAsignacion dto)
    {
        // Test receipts (EsPrueba) and receipts of other tenants both fail this check.
        Exigir(await db.RecibosNominaTimbrados.AnyAsync(x => x.InquilinoId == tenant && x.ReciboNominaTimbradoId == dto.ReciboNominaTimbradoId && !x.EsPrueba), "Recibo no válido.");
        await ValidarDimensiones(tenant, dto.SucursalId, dto.CentroCostosId, null, dto.CuentaContableId);
        // This check runs only when a linked entry id is given. An entry with ReversadaPorPolizaId
        // set is rejected.
        if (dto.PolizaExistenteId is Guid p) Exigir(await db.PolizaContable.AnyAsync(x => x.InquilinoId == tenant && x.PolizaContableId == p && !x.ReversadaPorPolizaId.HasValue), "Póliza no válida.");
        return await Transaccion(async () =>
        {
            var actual = await db.GastosNominaAsignaciones.FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.ReciboNominaTimbradoId == dto.ReciboNominaTimbradoId);
            // A row that already has a linked entry can never be edited here. New rows and
            // unlinked rows pass.
            Exigir(actual == null || !actual.PolizaExistenteId.HasValue, "La asignación ligada a una póliza conserva su ubicación histórica.");
            if (actual == null) { actual = new GastoNominaAsignacion { InquilinoId = tenant, ReciboNominaTimbradoId = dto.ReciboNominaTimbradoId }; db.GastosNominaAsignaciones.Add(actual); }
            // Every field is replaced from the dto. Once a link is set here, later calls are
            // refused by the check above.
            actual.SucursalId = dto.SucursalId; actual.CentroCostosId = dto.CentroCostosId; actual.CuentaContableId = dto.CuentaContableId; actual.PolizaExistenteId = dto.PolizaExistenteId; actual.Nota = Texto(dto.Nota, 500)!; actual.ActualizadaUtc = DateTime.UtcNow;
            return actual.ReciboNominaTimbradoId;
        });
    }
}
