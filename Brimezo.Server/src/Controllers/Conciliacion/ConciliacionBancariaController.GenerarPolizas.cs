/*
 * Turns one tenant's classified bank movements from a statement import into balanced two-line
 * journal entries. The endpoint resolves the tenant and loads the movements that still lack an
 * entry. It then maps each movement's bank account to its accounting account. Any movement whose
 * accounts are unset or no longer exist is skipped with a warning. For each remaining movement it
 * draws an entry number and two line numbers from the folio service, builds the debit line, credit
 * line and header, and links the header id back onto the tracked movement. A single
 * SaveChangesAsync at the end stores every entry built during the call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Conciliacion
{
    public partial class ConciliacionBancariaController : ControllerBase
    {
        // ------------------------------------------------------------------ //
        // Pólizas desde conciliación
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Genera una póliza de 2 movimientos por cada movimiento bancario resuelto,
        /// con cuenta contable y sin póliza, de una importación de estado de cuenta
        /// (opcionalmente solo el movimiento indicado).
        /// </summary>
        /// <remarks>
        /// - Depósito: Cargo en la cuenta contable de la cuenta bancaria, Abono en la de la regla.
        /// - Retiro: Cargo en la cuenta contable de la regla, Abono en la de la cuenta bancaria.
        /// Los números de póliza y de movimiento salen de los folios de Conceptos.
        /// </remarks>
        [HttpPost("generar-polizas")]
        public async Task<ActionResult<GenerarPolizasResultadoDTO>> GenerarPolizas(GenerarPolizasDTO dto)
        {
            // Any error gives a 400 before a query runs; in that case inquilinoId is Guid.Empty.
            var (usuario, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            if (error is not null) return BadRequest(error);

            // Because the import is filtered by tenant, another company's import id gets the same
            // 404 as an unknown one.
            var importacion = await context.ImportacionesEstadoCuenta.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId
                    && x.InquilinoId == inquilinoId);
            if (importacion is null) return NotFound("No se encontró la importación");

            // There is no AsNoTracking here, so the loaded movements stay tracked and the
            // PolizaContableId set in the loop is written by the final save. The PolizaContableId
            // == null filter keeps repeated calls from posting the same movement twice.
            var consulta = context.MovimientosBancarios
                .Where(x => x.InquilinoId == inquilinoId
                    && x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId
                    && x.Estado == EstadoMovimientoBancario.Clasificado
                    && x.CuentaContableId != null
                    && x.PolizaContableId == null);

            // When an id is given the list holds at most one row; if that movement is not
            // eligible, the caller gets the empty-list warning.
            if (dto.MovimientoBancarioId.HasValue)
                consulta = consulta.Where(x => x.MovimientoBancarioId == dto.MovimientoBancarioId.Value);

            // Ordering by date makes entry numbers follow movement dates within one call.
            var sinPoliza = await consulta
                .OrderBy(x => x.Fecha)
                .ToListAsync();

            var resultado = new GenerarPolizasResultadoDTO();
            // When nothing is eligible the response is 200, with Generadas and Omitidas both at
            // zero.
            if (!sinPoliza.Any())
            {
                resultado.Avisos.Add("No hay movimientos clasificados sin póliza en esta importación");
                return resultado;
            }

            // A movement's own bank account wins over the import's; movements with neither are
            // left out of this lookup and are skipped later.
            var cuentasBancariasIds = sinPoliza
                .Select(x => x.CuentasBancariasId ?? importacion.CuentasBancariasId)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Distinct()
                .ToList();

            var cuentaContablePorBancaria = await context.CuentasBancarias.AsNoTracking()
                .Where(x => cuentasBancariasIds.Contains(x.CuentasBancariasId))
                .ToDictionaryAsync(x => x.CuentasBancariasId, x => x.CuentasContablesId);

            // All of the tenant's account ids are loaded once, so each movement is checked in
            // memory for both the bank's mapped account and the rule account.
            var cuentasExistentes = (await context.CuentasContables.AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .Select(x => x.CuentasContablesId)
                .ToListAsync()).ToHashSet();

            foreach (var mov in sinPoliza)
            {
                // Example: a movement with no account of its own, in an import tied to account A,
                // uses A.
                var cuentaBancariaId = mov.CuentasBancariasId ?? importacion.CuentasBancariasId;
                var cuentaBanco = Guid.Empty;
                if (cuentaBancariaId.HasValue)
                    cuentaContablePorBancaria.TryGetValue(cuentaBancariaId.Value, out cuentaBanco);

                // TryGetValue leaves Guid.Empty on a miss, so an unmapped or absent bank account
                // lands here. Each warning text is added once, however many movements it applies
                // to.
                if (cuentaBanco == Guid.Empty || !cuentasExistentes.Contains(cuentaBanco))
                {
                    resultado.Omitidas++;
                    var aviso = "Movimientos omitidos: la cuenta bancaria de la importación no tiene cuenta contable configurada (edítala en Cuentas Bancarias)";
                    if (!resultado.Avisos.Contains(aviso))
                        resultado.Avisos.Add(aviso);
                    continue;
                }

                // The query guarantees CuentaContableId is set, which is why the null-forgiving
                // access is used.
                if (!cuentasExistentes.Contains(mov.CuentaContableId!.Value))
                {
                    resultado.Omitidas++;
                    var aviso = "Movimientos omitidos: la cuenta contable de la regla ya no existe";
                    if (!resultado.Avisos.Contains(aviso))
                        resultado.Avisos.Add(aviso);
                    continue;
                }

                // Numbers are drawn per movement. Returning 400 here or just below skips
                // SaveChangesAsync, so entries built earlier in this call are not saved.
                var numeroPoliza = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.FolioPoliza);
                if (!numeroPoliza.HasValue)
                    return BadRequest("No está configurado el folio de pólizas (Conceptos)");

                var numeroCargo = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.NumerodeMovimientoPoliza);
                var numeroAbono = await folios.SiguienteDesdeConceptoAsync(inquilinoId, TipoDeConcepto.NumerodeMovimientoPoliza);
                if (!numeroCargo.HasValue || !numeroAbono.HasValue)
                    return BadRequest("No está configurado el número de movimiento de pólizas (Conceptos)");

                // A row with a deposit counts as a deposit even if it also has a withdrawal; the
                // amount falls back to the withdrawal, then to 0.
                var esDeposito = mov.Deposito.HasValue;
                var importe = mov.Deposito ?? mov.Retiro.GetValueOrDefault();
                var concepto = $"{PrefijoPolizaConciliacion} {mov.Fecha:dd/MM/yyyy}: {Resumir(mov.Concepto, 120)}";

                // Example: a 500 withdrawal puts a 500 debit on the rule account and a 500 credit
                // on the bank's account, in an Egreso entry.
                var cuentaCargo = esDeposito ? cuentaBanco : mov.CuentaContableId.Value;
                var cuentaAbono = esDeposito ? mov.CuentaContableId.Value : cuentaBanco;

                var cargo = new MovimientoPoliza
                {
                    MovimientoPolizaId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Concepto = concepto,
                    NumeroMoviemiento = numeroCargo.Value,
                    Referencia = mov.NumeroMovimiento,
                    Cargo = importe,
                    Abono = 0,
                    CuentasContablesId = cuentaCargo,
                    OrdenId = null
                };

                var abono = new MovimientoPoliza
                {
                    MovimientoPolizaId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Concepto = concepto,
                    NumeroMoviemiento = numeroAbono.Value,
                    Referencia = mov.NumeroMovimiento,
                    Cargo = 0,
                    Abono = importe,
                    CuentasContablesId = cuentaAbono,
                    OrdenId = null
                };

                // Both totals equal the single amount and Diferencia is 0 because the two lines
                // balance. Movimientos links the lines through the ids generated above.
                var poliza = new PolizaContable
                {
                    PolizaContableId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    Fecha = mov.Fecha,
                    Tipodepoliza = esDeposito ? Tipodepoliza.Ingreso : Tipodepoliza.Egreso,
                    NumeroPoliza = numeroPoliza.Value,
                    Concepto = concepto,
                    Origen = OrigenPoliza.ConciliacionBancaria,
                    OrigenId = mov.MovimientoBancarioId,
                    CreadaUtc = DateTime.UtcNow,
                    Total1 = importe,
                    Total2 = importe,
                    Diferencia = 0,
                    Movimientos = new List<PolizaconMovimiento>
                    {
                        new PolizaconMovimiento { MovimientoPolizaId = cargo.MovimientoPolizaId },
                        new PolizaconMovimiento { MovimientoPolizaId = abono.MovimientoPolizaId }
                    }
                };

                // The lines and header are only added to the context here; nothing is written
                // until the save after the loop.
                context.MovimientoPoliza.AddRange(cargo, abono);
                context.PolizaContable.Add(poliza);
                mov.PolizaContableId = poliza.PolizaContableId;
                resultado.Generadas++;
            }

            await context.SaveChangesAsync();

            // The response is a 200 carrying the counts of generated and skipped movements and the
            // distinct warnings.
            return resultado;
        }
    }
}
