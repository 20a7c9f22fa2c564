/*
 * Serves a GET endpoint that resolves the caller's tenant and returns summaries of that tenant's
 * 50 latest statement imports, ordered by import date descending. Each import is read without
 * change tracking and projected straight into an ImportacionResumenDTO inside the query, so
 * per-state movement counts and amounts come from the query rather than from loaded entities.
 * Missing deposit or withdrawal amounts count as zero in every sum. Payment receipt counts look
 * only at reconciled movements with a PagoId, split by whether the linked payment has a
 * FolioFiscal. Pending journal entries are classified movements with an accounting account but no
 * PolizaContableId.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Microsoft.AspNetCore.SignalR;
using Brimezo.Server.Services.Conciliacion;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.Contabilidad;

namespace Brimezo.Server.Controllers.Conciliacion
{
    public partial class ConciliacionBancariaController : ControllerBase
    {
        /// <summary>
        /// Lista los últimos estados de cuenta importados, ordenados por fecha descendente.
        /// </summary>
        [HttpGet("importaciones")]
        public async Task<ActionResult<List<ImportacionResumenDTO>>> ObtenerUltimasImportaciones()
        {
            // 1. Validar inquilino
            var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
            // The user value is discarded and only the tenant id is kept. Any non-null error ends
            // the request with a 400 that carries that error, so the tenant-filtered query below
            // runs only after this check passes.
            if (error != null)
                return BadRequest(error);

            // 2. Traer importaciones del inquilino ordenadas por fecha desc

            var resultados = await context.ImportacionesEstadoCuenta
                .AsNoTracking()
                .Where(x => x.InquilinoId == inquilinoId)
                .OrderByDescending(x => x.FechaImportacion)
                .Take(50)
                .Select(x => new ImportacionResumenDTO
                {
                    ImportacionEstadoCuentaId = x.ImportacionEstadoCuentaId,
                    NombreArchivo = x.NombreArchivo,
                    FechaImportacion = x.FechaImportacion,
                    CuentasBancariasId = x.CuentasBancariasId,
                    CuentaNombre = x.CuentasBancarias != null ? x.CuentasBancarias.Nombre : null,
                    PeriodoInicio = x.PeriodoInicio,
                    PeriodoFin = x.PeriodoFin,

                    TotalMovimientos = x.Movimientos.Count(),
                    DepositosPendientes = x.Movimientos.Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Pendiente && m.Deposito != null),
                    Conciliados = x.Movimientos.Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Conciliado),
                    Ignorados = x.Movimientos.Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Ignorado),
                    Clasificados = x.Movimientos.Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Clasificado),
                    Pendientes = x.Movimientos.Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Pendiente),

                    // ── Montos financieros ──────────────────
                    SumaDepositos = x.Movimientos.Sum(m => m.Deposito ?? 0),
                    SumaRetiros = x.Movimientos.Sum(m => m.Retiro ?? 0),
                    DepositosConciliadosMonto = x.Movimientos
                        .Where(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Conciliado)
                        .Sum(m => m.Deposito ?? 0),
                    DepositosClasificadosMonto = x.Movimientos
                        .Where(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Clasificado)
                        .Sum(m => m.Deposito ?? 0),
                    DepositosIgnoradosMonto = x.Movimientos
                        .Where(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Ignorado)
                        .Sum(m => m.Deposito ?? 0),
                    DepositosPendientesMonto = x.Movimientos
                        .Where(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Pendiente)
                        .Sum(m => m.Deposito ?? 0),

                    // ── Complementos ─────────────────────────
                    ComplementosTimbrados = x.Movimientos
                        .Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Conciliado &&
                                    m.PagoId != null &&
                                    m.Pago.FolioFiscal != null),
                    ComplementosPendientes = x.Movimientos
                        .Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Conciliado &&
                                    m.PagoId != null &&
                                    m.Pago.FolioFiscal == null),

                    // ── Pólizas ─────────────────────────────
                    PolizasPendientes = x.Movimientos
                        .Count(m => m.Estado == Brimezo.Shared.Models.Conciliacion.EstadoMovimientoBancario.Clasificado &&
                                    m.CuentaContableId != null &&
                                    m.PolizaContableId == null)
                })
                .ToListAsync();

            // The list is implicitly wrapped as a 200 result and holds between zero and 50 rows,
            // so a tenant with no imports gets an empty list rather than an error. The filters
            // overlap: a pending movement with a 120.00 deposit adds 1 to Pendientes, 1 to
            // DepositosPendientes and 120.00 to DepositosPendientesMonto, while a pending
            // withdrawal-only movement adds 1 to Pendientes and nothing to the deposit figures.
            return resultados;
        }
    }
}
