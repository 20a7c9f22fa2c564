/*
 * Helpers of SuaController that its actions call: the detail of one contribution period (the
 * period as PeriodoSuaDTO plus its stored dues rows) and the days of an incident that fall inside
 * a period.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Controllers.Sua;

public partial class SuaController : ControllerBase
{
    /// <summary>A period as the list and the detail show it (Descripcion is filled in afterwards).</summary>
    private static readonly Expression<Func<PeriodoSua, PeriodoSuaDTO>> PeriodoComoDto = x => new PeriodoSuaDTO {
                PeriodoSuaId = x.PeriodoSuaId,
                RegistroPatronalId = x.RegistroPatronalId,
                RegistroPatronalNombre = x.RegistroPatronal.Registro,
                Anio = x.Anio,
                Mes = x.Mes,
                Tipo = x.Tipo,
                Clave = x.Clave,
                DiasDelPeriodo = x.DiasDelPeriodo,
                FechaLimitePago = x.FechaLimitePago,
                Estado = x.Estado,
                FechaPago = x.FechaPago,
                TotalPatron = x.TotalPatron,
                TotalObrero = x.TotalObrero,
                Total = x.Total,
                TotalEmpleados = x.Cuotas.Count
    };

    /// <summary>Periodo con sus cuotas por empleado; null cuando no existe en el inquilino.</summary>
    private async Task<PeriodoSuaDetalleDTO?> ArmarDetalle(Guid periodoSuaId, Guid inquilinoId)
    {
        var periodo = await context.PeriodosSua.AsNoTracking()
            .Where(x => x.PeriodoSuaId == periodoSuaId && x.InquilinoId == inquilinoId)
            .Select(PeriodoComoDto)
            .FirstOrDefaultAsync();
        if (periodo == null) return null;
        periodo.Descripcion = DescripcionPeriodo(periodo.Anio, periodo.Mes, periodo.Tipo);

        var cuotas = await context.CuotasImssEmpleado.AsNoTracking()
            .Where(x => x.PeriodoSuaId == periodoSuaId && x.InquilinoId == inquilinoId)
            .OrderBy(x => x.NombreEmpleado)
            .ToListAsync();

        return new PeriodoSuaDetalleDTO { Periodo = periodo, Cuotas = cuotas };
    }

    /// <summary>
    /// Días de una incidencia que caen dentro del periodo. Con Dias capturado (mayor que cero) no se
    /// cuentan más días que esos.
    /// </summary>
    private static int DiasLaborablesEnPeriodo(DateTime inicio, DateTime fin, int dias, DateTime iniPeriodo, DateTime finPeriodo)
    {
        var traslape = DiasTraslape(inicio.Date, fin.Date, iniPeriodo, finPeriodo);
        return dias > 0 ? Math.Min(dias, traslape) : traslape;
    }
}
