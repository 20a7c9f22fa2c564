/*
 * Lists, for one employer registration of the caller's tenant, each active worker's employee-side
 * IMSS quota for a period, plus their sum. After the registration is checked against the tenant,
 * today's UMA is read once and each quota comes from CalculadoraImss with the worker's integrated
 * wage and a day count.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Server.Controllers.Sua;

public partial class SuaController
{
    // ─────────────────────────────────────────────
    // PARTE TRABAJADOR (Consulta por Registro Patronal)
    // ─────────────────────────────────────────────
    [HttpGet("parte-trabajador")]
    public async Task<ActionResult<ParteTrabajadorConsultaDTO>> ObtenerParteTrabajador(
        Guid registroPatronalId,
        [FromQuery] int dias = 0)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        var reg = await context.RegistrosPatronales
            .FirstOrDefaultAsync(x => x.RegistroPatronalId == registroPatronalId && x.InquilinoId == inquilinoId);

        // An unknown id, or one that belongs to another tenant, gives 400.
        if (reg == null) return BadRequest("Registro patronal no válido");

        // Today's values are used whatever period is asked for.
        var vigente = await ValoresEnFecha(DateTime.Today);
        decimal uma = vigente.Uma;

        var empleados = await context.Empleados
            .Where(x => x.InquilinoId == inquilinoId && x.RegistroPatronalId == registroPatronalId && x.Activo)
            .Include(x => x.DatosImss)
            .Include(x => x.FrecuenciaPago)
            .OrderBy(x => x.Ap_Paterno)
            .ToListAsync();

        var filas = new List<ParteTrabajadorDTO>();
        foreach (var emp in empleados)
        {
            decimal si = emp.DatosImss?.Salario_Integrado ?? 0m;
            // Workers with no IMSS data or a wage of zero or less get no row and add nothing to
            // the total.
            if (si <= 0) continue;
            // A positive query value applies to every worker; otherwise the pay frequency's days
            // are used, or 7 when there is no frequency.
            int diasEmp = dias > 0 ? dias : emp.FrecuenciaPago?.Dias_Periodo ?? 7;
            decimal cuota = CalculadoraImss.CuotaObreraPorDias(si, uma, diasEmp);

            // The daily quota is the period quota divided by the days and rounded to four places;
            // 0 days give 0.
            filas.Add(new ParteTrabajadorDTO
            {
                EmpleadoId = emp.EmpleadoId,
                Nombre = $"{emp.Nombre} {emp.Ap_Paterno} {emp.Ap_Materno}".Trim(),
                NumeroSeguroSocial = emp.DatosImss?.Num_Seguro,
                SalarioDiarioIntegrado = si,
                DiasPeriodo = diasEmp,
                CuotaObreraDiaria = diasEmp > 0 ? Math.Round(cuota / diasEmp, 4) : 0,
                CuotaObreraImss = cuota
            });
        }

        // The label and DiasPeriodo reflect only the query value, so 0 yields "Según empleado"
        // even though each row has its own days.
        return new ParteTrabajadorConsultaDTO
        {
            DiasPeriodo = dias,
            Periodicidad = dias == 14 ? "Catorcenal" :
                           dias == 7 ? "Semanal" :
                           dias == 15 ? "Quincenal" :
                           dias > 0 ? $"{dias} días" : "Según empleado",
            TotalObrero = filas.Sum(x => x.CuotaObreraImss),
            Empleados = filas
        };
    }
}

/*
🔒 INQUILINO AISLADO:
- Valida registro patronal antes de listar.
- Empleados con salario <= 0 se omiten en el cálculo.
*/
