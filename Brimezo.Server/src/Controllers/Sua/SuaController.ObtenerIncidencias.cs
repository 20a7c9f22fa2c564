/*
 * Lists the current tenant's payroll incidents as DTOs for a GET request. It starts with every
 * incident of the tenant, then narrows the query by each filter that was supplied. It adds each
 * employee's full name through a subquery, sorts newest first and runs everything as one database
 * query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Controllers.Sua;

public partial class SuaController : ControllerBase
{
    [HttpGet("incidencias")]
    public async Task<ActionResult<List<IncidenciaNominaDTO>>> ObtenerIncidencias(
        [FromQuery] Guid? empleadoId,
        [FromQuery] Guid? registroPatronalId,
        [FromQuery] DateTime? desde,
        [FromQuery] DateTime? hasta,
        [FromQuery] bool incluirAplicadas = false)
    {
        // Every result is limited to this tenant id; the second value of the tuple is not used.
        var (inquilinoId, _) = await InquilinoActualAsync();

        // The rows are only read and turned into DTOs, so no change tracking is needed.
        var query = context.IncidenciasNomina
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId);

        if (empleadoId.HasValue)
            query = query.Where(x => x.EmpleadoId == empleadoId.Value);

        if (registroPatronalId.HasValue)
            query = query.Where(x => context.Empleados.Any(e => e.EmpleadoId == x.EmpleadoId && e.RegistroPatronalId == registroPatronalId.Value));

        // The date filters keep any incident whose range overlaps the requested range. For
        // example, an incident from 1 to 10 March is kept for a start of 5 March, because it ends
        // on the 10th.
        if (desde.HasValue)
            query = query.Where(x => x.FechaFin >= desde.Value.Date);

        if (hasta.HasValue)
            query = query.Where(x => x.FechaInicio <= hasta.Value.Date);

        // By default, incidents already applied are left out.
        if (!incluirAplicadas)
            query = query.Where(x => !x.Aplicada);

        return await query
            .OrderByDescending(x => x.FechaInicio)
            .Select(x => new IncidenciaNominaDTO
            {
                IncidenciaNominaId = x.IncidenciaNominaId,
                EmpleadoId = x.EmpleadoId,
                Empleado = context.Empleados
                    .Where(e => e.EmpleadoId == x.EmpleadoId)
                    .Select(e => (e.Nombre + " " + e.Ap_Paterno + " " + e.Ap_Materno).Trim())
                    .FirstOrDefault(),
                Tipo = x.Tipo,
                FechaInicio = x.FechaInicio,
                FechaFin = x.FechaFin,
                Dias = x.Dias,
                Horas = x.Horas,
                TipoHoras = x.TipoHoras,
                TipoIncapacidad = x.TipoIncapacidad,
                FolioIncapacidad = x.FolioIncapacidad,
                ImportePagadoPatron = x.ImportePagadoPatron,
                PrimaVacacionalPorcentaje = x.PrimaVacacionalPorcentaje,
                Notas = x.Notas,
                Aplicada = x.Aplicada,
                ReciboUuid = x.ReciboUuid,
                FechaAplicacion = x.FechaAplicacion,
                ExencionAplicada = x.ExencionAplicada
            })
            .ToListAsync();
    }
}
