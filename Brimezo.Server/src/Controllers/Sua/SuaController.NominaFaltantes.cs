/*
 * Serves a per-employee audit of pay periods for one employer registration in the caller's tenant.
 * The handler first validates the registration and the frequency key. It then loads that
 * registration's non-test stamped receipts once and anchors a period sequence on the latest of
 * them, or on each employee's hire date when there are none. For every employee it clips a
 * lookback window to the hire and termination dates, asks CalendarioNomina for the periods in that
 * window, and marks a period stamped when a receipt covers the employee's first day in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.Models.Sua;
using Brimezo.Shared.DTOs;

namespace Brimezo.Server.Controllers.Sua
{
    public partial class SuaController : ControllerBase
    {
        [HttpGet("nomina-faltantes")]
        public async Task<ActionResult<NominaFaltantesConsultaDTO>> ConsultarFaltantesNomina(
            [FromQuery] Guid registroPatronalId,
            [FromQuery] string periodicidad,
            [FromQuery] DateTime? corte,
            [FromQuery] DateTime? desde,
            [FromQuery] bool soloFaltantes = false
        )
        {
            // Every query below filters by this tenant id, so records of other tenants never enter
            // the result.
            var (inquilinoId, _) = await InquilinoActualAsync();

            // Matching on both id and tenant means a registration of another tenant gets the same
            // BadRequest as an unknown id.
            var rp = await context.RegistrosPatronales
                .FirstOrDefaultAsync(x => x.RegistroPatronalId == registroPatronalId
                                       && x.InquilinoId == inquilinoId);
            if (rp is null)
                return BadRequest("Registro patronal no válido");

            var diasPeriodo = CalendarioNomina.DiasDeClaveSat(periodicidad);
            // A non-positive length means the key is unsupported, and it is rejected before any
            // period is built.
            if (diasPeriodo <= 0)
                return BadRequest("Periodicidad no soportada (usa semanal 02 o catorcenal 03)");

            // Without a cutoff a fixed default date is used, and the time part is dropped so all
            // later comparisons are by day.
            var fechaCorte = (corte ?? new DateTime(2026, 7, 31)).Date;

            var recibos = await context.RecibosNominaTimbrados
                .Where(x => x.InquilinoId == inquilinoId
                         && x.RegistroPatronalId == registroPatronalId
                         && !x.EsPrueba)
                .ToListAsync();

            // Solo recibos del tramo actual, para no anclar la secuencia a
            // recibos antiguos con periodos distintos a la periodicidad actual.
            var recibosTramo = recibos.Where(x => x.FechaFinalPago.Date >= (desde ?? fechaCorte.AddDays(-diasPeriodo * 8)).Date).ToList();

            var resultado = new NominaFaltantesConsultaDTO
            {
                RegistroPatronalNombre = rp.Registro,
                Periodicidad = periodicidad == "02" ? "Semanal" : "Catorcenal",
                FechaCorte = fechaCorte,
                SinRecibos = recibosTramo.Count == 0
            };

            // Ancla de la secuencia: el inicio del ÚLTIMO recibo timbrado del tramo.
            var anclaInicio = recibosTramo.Count > 0
                ? recibosTramo.OrderByDescending(x => x.FechaFinalPago).First().FechaInicialPago.Date
                : fechaCorte;
            // AnclaInicio is reported as null when the range has no receipts, even though the
            // local anchor then falls back to the cutoff.
            resultado.AnclaInicio = recibosTramo.Count > 0 ? anclaInicio : (DateTime?)null;

            // The default lookback is eight periods, so a weekly frequency gives 7 × 8 = 56 days
            // before the cutoff.
            var desdeEfectivo = (desde ?? fechaCorte.AddDays(-diasPeriodo * 8)).Date;

            // UUIDs ya usados como timbrados, para que el "↻ Asociar" proponga sólo
            // recibos realmente disponibles.
            var recibosUsados = new HashSet<Guid>();

            var empleados = await context.Empleados
                .Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == registroPatronalId)
                .OrderBy(x => x.Ap_Paterno)
                .ThenBy(x => x.Nombre)
                .Select(x => new
                {
                    x.EmpleadoId,
                    x.Nombre,
                    x.Ap_Paterno,
                    x.Ap_Materno,
                    x.Activo,
                    x.Fecha_Alta,
                    x.Fecha_Baja,
                    Nss = x.DatosImss != null ? x.DatosImss.Num_Seguro : null
                })
                .ToListAsync();

            foreach (var emp in empleados)
            {
                // An employee without a hire date is treated as starting at the lookback start.
                var inicioEmp = (emp.Fecha_Alta ?? desdeEfectivo).Date;
                // A termination before the cutoff ends the employee's range there, and a
                // termination on or after the cutoff is ignored.
                var finEmp = (emp.Fecha_Baja.HasValue && emp.Fecha_Baja.Value.Date < fechaCorte)
                    ? emp.Fecha_Baja.Value.Date
                    : fechaCorte;

                var ventanaInicio = inicioEmp > desdeEfectivo ? inicioEmp : desdeEfectivo;
                var ventanaFin = finEmp;
                // Skips employees whose clipped window is empty, such as someone terminated before
                // the lookback starts.
                if (ventanaInicio > ventanaFin)
                    continue;

                // Parte desde el ancla y va hacia atrás calculando ventanas retroactivas.
                var inicioBusqueda = recibosTramo.Count > 0 ? anclaInicio : inicioEmp;
                var periodos = CalendarioNomina.GenerarPeriodos(inicioBusqueda, diasPeriodo, ventanaInicio, ventanaFin);

                var empleadoDto = new EmpleadoNominaFaltantesDTO
                {
                    EmpleadoId = emp.EmpleadoId,
                    Nombre = $"{emp.Nombre} {emp.Ap_Paterno} {emp.Ap_Materno}".Trim(),
                    NumeroSeguroSocial = emp.Nss,
                    Activo = emp.Activo,
                    FechaAlta = emp.Fecha_Alta,
                    FechaBaja = emp.Fecha_Baja
                };

                // Each period is clipped to the employee's own dates. For a weekly period on days
                // 1–7 with a hire on day 4, pDesde is day 4, there are 4 covered days, and Parcial
                // is true.
                foreach (var (pi, pf) in periodos)
                {
                    var pDesde = pi < inicioEmp ? inicioEmp : pi;
                    var pHasta = pf > finEmp ? finEmp : pf;
                    if (pHasta < pDesde) continue;

                    var diasCubiertos = (pHasta - pDesde).Days + 1;

                    // Recibo que cubre donde este empleado empieza ese periodo.
                    var recibo = recibosTramo
                        .Where(x => x.FechaInicialPago.Date <= pDesde.Date && x.FechaFinalPago.Date >= pDesde.Date)
                        .OrderByDescending(x => x.FechaFinalPago)
                        .FirstOrDefault();
                    if (recibo is not null)
                        recibosUsados.Add(recibo.ReciboNominaTimbradoId);

                    // Status depends only on the receipt found for the clipped start day. When
                    // several receipts cover it, the one ending latest is used, and for a missing
                    // period the receipt fields stay null.
                    empleadoDto.Periodos.Add(new PeriodoNominaDTO
                    {
                        Inicio = pi,
                        Fin = pf,
                        DiasPeriodo = diasPeriodo,
                        DiasCubiertos = diasCubiertos,
                        Parcial = diasCubiertos < diasPeriodo,
                        Estatus = recibo is null ? "Faltante" : "Timbrado",
                        Uuid = recibo?.Uuid,
                        Folio = recibo?.Folio,
                        FechaPago = recibo?.FechaPago,
                        Neto = recibo?.Total
                    });
                }

                // The counts come from the periods just built, so they always agree with the
                // listed statuses.
                empleadoDto.TotalFaltantes = empleadoDto.Periodos.Count(p => p.Estatus == "Faltante");
                empleadoDto.TotalTimbrados = empleadoDto.Periodos.Count(p => p.Estatus == "Timbrado");
                // Employees whose window produced no periods are left out of the response and
                // therefore out of the totals.
                if (empleadoDto.Periodos.Count > 0)
                    resultado.Empleados.Add(empleadoDto);
            }

            resultado.TotalFaltantes = resultado.Empleados.Sum(e => e.TotalFaltantes);
            // This counts employees with at least one missing period, not the missing periods
            // themselves.
            resultado.EmpleadosConFaltantes = resultado.Empleados.Count(e => e.TotalFaltantes > 0);

            return resultado;
        }
    }
}
