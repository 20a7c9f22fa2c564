/*
 * Rebuilds the stored per-employee dues rows of one contribution period and writes the new totals
 * onto that period. The action loads the period, works out its date range and the reference values
 * in force on its last day, then reads the employees and their overlapping incapacity and absence
 * incidents. It queues deletion of the old rows and builds one new row per qualifying employee
 * through CalculadoraImss. A single SaveChangesAsync commits the deletions, the inserts and the
 * period changes together, and ArmarDetalle then returns the result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.Sua
{
    public partial class SuaController : ControllerBase
    {
        [HttpPost("periodos/{id:guid}/calcular")]
        public async Task<ActionResult<PeriodoSuaDetalleDTO>> Calcular(Guid id)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();

            // Matching on the tenant as well as the id makes another tenant's period return
            // NotFound.
            var periodo = await context.PeriodosSua.Include(x => x.RegistroPatronal).FirstOrDefaultAsync(x => x.PeriodoSuaId == id && x.InquilinoId == inquilinoId);
            if (periodo == null) return NotFound();

            var (ini, fin) = LimitesPeriodo(periodo.Anio, periodo.Mes, periodo.Tipo);

            // Values are taken at fin, the last day of the range, so a change inside the period
            // applies to the whole period.
            var valores = await ValoresEnFecha(fin);
            var uma = valores.Uma;
            var salMin = periodo.RegistroPatronal.Zona == ZonaSalarioMinimo.Frontera ? valores.SalarioMinimoFrontera : valores.SalarioMinimoGeneral;
            var tasaRt = periodo.RegistroPatronal.PrimaRiesgoTrabajo;

            // Only the rates for the period's year are loaded, and only the bimonthly branch uses
            // them.
            var tarifas = await context.TarifasCesantiaVejez.Where(t => t.Anio == periodo.Anio).ToListAsync();

            // An employee without DatosImss gets Sdi 0 and a null Nss, and the sdi check below
            // skips them.
            var emps = await context.Empleados.Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == periodo.RegistroPatronalId).Select(x => new { x.EmpleadoId, x.Nombre, x.Ap_Paterno, x.Ap_Materno, x.Fecha_Alta, x.Fecha_Baja, Sdi = x.DatosImss != null ? x.DatosImss.Salario_Integrado : 0, Nss = x.DatosImss != null ? x.DatosImss.Num_Seguro : null }).ToListAsync();

            // The overlap test keeps any incident that touches the range at all. No employee
            // filter is applied here, so each employee's incidents are picked out in memory inside
            // the loop.
            var incidencias = await context.IncidenciasNomina.AsNoTracking().Where(x => x.InquilinoId == inquilinoId && x.FechaInicio <= fin && x.FechaFin >= ini && (x.Tipo == TipoIncidenciaNomina.Incapacidad || x.Tipo == TipoIncidenciaNomina.Falta)).Select(x => new { x.EmpleadoId, x.Tipo, x.FechaInicio, x.FechaFin, x.Dias }).ToListAsync();

            // RemoveRange only marks the rows for deletion. If an exception occurs before
            // SaveChangesAsync, the old rows stay in place.
            context.CuotasImssEmpleado.RemoveRange(context.CuotasImssEmpleado.Where(x => x.PeriodoSuaId == id));

            var periodos = new List<CuotaImssEmpleado>();

            foreach (var emp in emps)
            {
                var sdi = emp.Sdi;
                if (sdi <= 0) continue;

                var dias = DiasCotizados(emp.Fecha_Alta, emp.Fecha_Baja, ini, fin);
                if (dias <= 0) continue;

                // For one type, this sums the days of this employee's incidents that fall inside
                // ini..fin.
                int incap(TipoIncidenciaNomina t) => incidencias.Where(x => x.EmpleadoId == emp.EmpleadoId && x.Tipo == t).Sum(x => DiasLaborablesEnPeriodo(x.FechaInicio, x.FechaFin, x.Dias, ini, fin));

                var diasInc = incap(TipoIncidenciaNomina.Incapacidad);
                var diasAus = incap(TipoIncidenciaNomina.Falta);
                
                // Incapacity is capped first, and absence is then capped to what is left. For
                // example, with 30 days, 10 incapacity and 25 absence, absence becomes 20 and the
                // paid days become 0.
                if (diasInc > dias) diasInc = dias;
                if (diasAus > (dias - diasInc)) diasAus = dias - diasInc;

                dias = dias - (diasInc + diasAus);

                // In the example above the row is still kept, because 20 absence days remain. A
                // period covered entirely by incapacity is skipped.
                if (dias <= 0 && diasAus <= 0) continue;
                
                var tasaCv = periodo.Tipo == TipoPeriodoSua.Mensual ? decimal.Zero : CalculadoraImss.ResolverTasaCesantiaVejezPatron(tarifas, periodo.Anio, sdi, uma, salMin);

                // The monthly branch receives the risk rate, while the bimonthly branch receives
                // the CV rate and a zero fourth argument.
                var d = periodo.Tipo == TipoPeriodoSua.Mensual ? CalculadoraImss.CalcularMensual(sdi, dias, uma, tasaRt, diasAus) : CalculadoraImss.CalcularBimestral(sdi, dias, tasaCv, decimal.Zero, diasAus);

                periodos.Add(new CuotaImssEmpleado
                {
                    CuotaImssEmpleadoId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    PeriodoSuaId = id,
                    EmpleadoId = emp.EmpleadoId,
                    NombreEmpleado = $"{emp.Nombre} {emp.Ap_Paterno} {emp.Ap_Materno}".Trim(),
                    NumeroSeguroSocial = emp.Nss,
                    SalarioDiarioIntegrado = sdi,
                    DiasCotizados = dias,
                    DiasIncapacidad = diasInc,
                    DiasAusentismo = diasAus,
                    CuotaFija = d.CuotaFija,
                    ExcedentePatron = d.ExcedentePatron,
                    ExcedenteObrero = d.ExcedenteObrero,
                    PrestacionesDineroPatron = d.PrestacionesDineroPatron,
                    PrestacionesDineroObrero = d.PrestacionesDineroObrero,
                    GastosMedicosPatron = d.GastosMedicosPatron,
                    GastosMedicosObrero = d.GastosMedicosObrero,
                    InvalidezVidaPatron = d.InvalidezVidaPatron,
                    InvalidezVidaObrero = d.InvalidezVidaObrero,
                    RiesgoTrabajo = d.RiesgoTrabajo,
                    Guarderias = d.Guarderias,
                    RetiroPatron = d.RetiroPatron,
                    CesantiaVejezPatron = d.CesantiaVejezPatron,
                    CesantiaVejezObrero = d.CesantiaVejezObrero,
                    TasaCesantiaVejezPatron = d.TasaCesantiaVejezPatron,
                    InfonavitAportacion = d.InfonavitAportacion,
                    InfonavitAmortizacion = d.InfonavitAmortizacion,
                    TotalPatronMensual = d.TotalPatronMensual,
                    TotalObreroMensual = d.TotalObreroMensual,
                    TotalPatronBimestral = d.TotalPatronBimestral,
                    TotalObreroBimestral = d.TotalObreroBimestral
                });
            }

            context.CuotasImssEmpleado.AddRange(periodos);
            periodo.ValorUma = uma;
            periodo.SalarioMinimo = salMin;
            // Both the monthly and bimonthly totals are added, so either period type feeds the
            // same period total.
            periodo.TotalPatron = periodos.Sum(c => c.TotalPatronMensual + c.TotalPatronBimestral);
            periodo.TotalObrero = periodos.Sum(c => c.TotalObreroMensual + c.TotalObreroBimestral);
            // Surcharges and adjustment are always reset to zero here.
            periodo.TotalRecargos = decimal.Zero;
            periodo.TotalActualizacion = decimal.Zero;
            periodo.Total = periodo.TotalPatron + periodo.TotalObrero;
            periodo.Estado = EstadoPeriodoSua.Calculado;
            // DateTime.Now records server-local time, not UTC.
            periodo.FechaCalculo = DateTime.Now;

            await context.SaveChangesAsync();

            return await ArmarDetalle(periodo.PeriodoSuaId, inquilinoId);
        }
    }
}
