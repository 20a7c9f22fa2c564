/*
 * Serves the payroll incident endpoints of SuaController. Every action first resolves the current
 * InquilinoId through InquilinoActualAsync and scopes each query to it, so records under another
 * InquilinoId are never read, changed or deleted. GetIncidencias filters incidents and projects
 * them into IncidenciaNominaDTO. GuardarIncidencia validates a request, then creates or updates
 * one incident. BorrarIncidencia removes one. Both write paths refuse an incident whose Aplicada
 * flag is set. The static helpers turn a year, a month and a TipoPeriodoSua into period bounds and
 * labels, and count days inclusively at both ends.
 */
namespace Brimezo.Server.Controllers.Sua;

using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using System.Data;
using System.Security.Claims;

/// <summary>
/// SUA — módulo de nómina IMSS (Fase 1). Centro de validación del periodo: cruza nómina timbrada +
/// incidencias capturadas + valores IMSS vigentes para mostrar al contador DÍAS y CUOTA por empleado IMSS
/// antes de exportar SUA / pagar vía SIPARE. Sin efectos sobre el CFDI 4.0.
/// </summary>
public partial class SuaController : ControllerBase
{
    /// <summary>
    /// Indexed directly by month number. The empty entry at index 0 keeps that mapping, so Meses[3]
    /// is Marzo.
    /// </summary>
    private static readonly string[] Meses =
    {
        "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre",
        "Noviembre", "Diciembre",
    };

    // Copia repetida: se compila el campo context de SuaController.cs
#if false
    /// <summary>
    /// Shared by every action. Tracked changes reach the database only when an action calls
    /// SaveChangesAsync.
    /// </summary>
    private readonly ApplicationDbContext context;
#endif
    
    #region Incidencias de nómina

    // Copia repetida: se compila ObtenerIncidencias de SuaController.ObtenerIncidencias.cs (misma ruta).
#if false
    /// <summary>Lista las incidencias del inquilino; filtra por registro patronal/empleado/rango de fechas.</summary>
    [HttpGet("incidencias")]
    public async Task<ActionResult<List<IncidenciaNominaDTO>>> GetIncidencias(
        [FromQuery] Guid? registroPatronalId,
        [FromQuery] Guid? empleadoId,
        [FromQuery] DateTime? desde,
        [FromQuery] DateTime? hasta,
        [FromQuery] bool incluirAplicadas = true)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        var query = this.context.IncidenciasNomina
            .Where(x => x.InquilinoId == inquilinoId);
        if (registroPatronalId is not null) query = query.Where(x => x.Empleado!.RegistroPatronalId == registroPatronalId);
        if (empleadoId is not null) query = query.Where(x => x.EmpleadoId == empleadoId);
        // Together with the next filter, this keeps every incident that overlaps the window: one
        // that ends on or after desde and starts on or before hasta. For example, desde = 10 March
        // keeps an incident running 1–12 March. Both bounds drop the time of day.
        if (desde is not null) query = query.Where(x => x.FechaFin >= desde.Value.Date);
        if (hasta is not null) query = query.Where(x => x.FechaInicio <= hasta.Value.Date);
        // With the default true, incidents already linked to a receipt are listed too. Passing
        // false hides them.
        if (!incluirAplicadas) query = query.Where(x => !x.Aplicada);

        // Newest start date comes first. A null ApellidoMaterno becomes an empty string, which
        // leaves a trailing space in NombreEmpleado.
        var lista = await query
            .OrderByDescending(x => x.FechaInicio)
            .Select(x => new IncidenciaNominaDTO
            {
                IncidenciaNominaId = x.IncidenciaNominaId,
                EmpleadoId = x.EmpleadoId,
                NombreEmpleado = x.Empleado!.Nombres + " " + x.Empleado.ApellidoPaterno + " " + (x.Empleado.ApellidoMaterno ?? ""),
                RegistroPatronalId = x.Empleado!.RegistroPatronalId,
                RfcRegistroPatronal = x.Empleado.RegistroPatronal!.RfcPatron,
                TipoRegistro = x.Empleado.RegistroPatronal.TipoRegistroImss,
                Tipo = x.Tipo,
                NombreTipo = x.Tipo.ToString(),
                FechaInicio = x.FechaInicio,
                FechaFin = x.FechaFin,
                Dias = x.Dias,
                Horas = x.Horas,
                TipoHoras = x.TipoHoras,
                NombreTipoHoras = x.TipoHoras.ToString(),
                TipoIncapacidad = x.TipoIncapacidad,
                NombreTipoIncapacidad = x.TipoIncapacidad.ToString(),
                FolioIncapacidad = x.FolioIncapacidad,
                ImportePagadoPatron = x.ImportePagadoPatron,
                PrimaVacacionalPorcentaje = x.PrimaVacacionalPorcentaje,
                Notas = x.Notas,
                Aplicada = x.Aplicada,
                ReciboUuid = x.ReciboUuid,
            })
            .ToListAsync();
        return lista;
    }

#endif

    /// <summary>Crea o actualiza una incidencia. Una incidencia ya ligada a un recibo timbrado no se edita.</summary>
    [HttpPost("incidencias")]
    public async Task<ActionResult<Guid>> GuardarIncidencia(GuardarIncidenciaNominaDTO dto)
    {
        var (inquilinoId, userId) = await InquilinoActualAsync();
        if (dto is null) return BadRequest("Solicitud vacía.");
        if (dto.FechaInicio.Date > dto.FechaFin.Date) return BadRequest("La fecha inicial no puede ser posterior a la final.");

        // The employee must belong to the same InquilinoId. Otherwise an incident could be
        // attached to another tenant's employee.
        var empleadoOk = await this.context.Empleados.AnyAsync(x => x.InquilinoId == inquilinoId && x.EmpleadoId == dto.EmpleadoId);
        if (!empleadoOk) return NotFound("Empleado no encontrado.");

        // The range is inclusive: 1 to 5 March gives 5 days. The earlier check guarantees at least
        // 1.
        var diasEnRango = (dto.FechaFin.Date - dto.FechaInicio.Date).Days + 1;
        // A Dias of zero or less means "the whole range". An explicit value may cover part of the
        // range but never more than it.
        var dias = dto.Dias > 0 ? dto.Dias : diasEnRango;
        if (dias > diasEnRango) return BadRequest($"Los días capturados ({dias}) exceden el rango de fechas ({diasEnRango}).");
        if (dto.Tipo == TipoIncidenciaNomina.HorasExtra)
        {
            if (dto.Horas <= 0) return BadRequest("Captura las horas extra trabajadas.");
            // The cap is 24 hours per calendar day in the range. A 2-day range allows at most 48.
            if (dto.Horas > 24 * diasEnRango) return BadRequest("Las horas extra no son verosímiles para el rango.");
        }
        else if (dias <= 0) return BadRequest("Captura los días de la incidencia.");
        // Only Vacaciones checks the percentage. Zero passes here and is replaced by 25 when the
        // value is stored below.
        if (dto.Tipo == TipoIncidenciaNomina.Vacaciones && (dto.PrimaVacacionalPorcentaje < 0m || dto.PrimaVacacionalPorcentaje > 100m))
            return BadRequest("El porcentaje de prima vacacional debe estar entre 0 y 100.");

        IncidenciaNomina entidad;
        if (dto.IncidenciaNominaId is not null)
        {
            // The lookup also matches InquilinoId, so an id from another tenant is reported as not
            // found.
            entidad = await this.context.IncidenciasNomina.FirstOrDefaultAsync(x => x.IncidenciaNominaId == dto.IncidenciaNominaId.Value && x.InquilinoId == inquilinoId)
                ?? default!;
            if (entidad is null) return NotFound("Incidencia no encontrada.");
            // An applied incident is locked. The message names the ReciboUuid so the user knows
            // which CFDI must be cancelled first.
            if (entidad.Aplicada) return BadRequest("La incidencia ya se aplicó al recibo " + entidad.ReciboUuid + "; cancela el CFDI antes de modificarla.");
        }
        else
        {
            // The entity is added before its fields are set. Being tracked, it picks up the
            // assignments below and is inserted by the single SaveChangesAsync.
            entidad = new IncidenciaNomina { IncidenciaNominaId = Guid.NewGuid(), InquilinoId = inquilinoId, FechaCreacion = DateTime.Now, CreadoPorUserId = userId };
            this.context.IncidenciasNomina.Add(entidad);
        }

        entidad.EmpleadoId = dto.EmpleadoId;
        entidad.Tipo = dto.Tipo;
        entidad.FechaInicio = dto.FechaInicio.Date;
        entidad.FechaFin = dto.FechaFin.Date;
        // Para HorasExtra los días no aplican; se guarda al menos 1.
        entidad.Dias = dto.Tipo == TipoIncidenciaNomina.HorasExtra ? Math.Max(dto.Dias, 1) : dias;
        // Fields that do not apply to the chosen Tipo are reset to zero or null. This way, an edit
        // that changes Tipo does not keep stale hours, amounts or percentages.
        entidad.Horas = dto.Tipo == TipoIncidenciaNomina.HorasExtra ? dto.Horas : 0;
        entidad.TipoHoras = dto.TipoHoras;
        entidad.TipoIncapacidad = dto.TipoIncapacidad;
        entidad.FolioIncapacidad = string.IsNullOrWhiteSpace(dto.FolioIncapacidad) ? null : dto.FolioIncapacidad.Trim();
        entidad.ImportePagadoPatron = dto.Tipo == TipoIncidenciaNomina.Incapacidad ? dto.ImportePagadoPatron : 0m;
        // Vacaciones with no percentage, or with 0, is stored as 25. Every other type stores 0.
        entidad.PrimaVacacionalPorcentaje = dto.Tipo == TipoIncidenciaNomina.Vacaciones ? (dto.PrimaVacacionalPorcentaje > 0m ? dto.PrimaVacacionalPorcentaje : 25m) : 0m;
        entidad.Notas = string.IsNullOrWhiteSpace(dto.Notas) ? null : dto.Notas.Trim();

        // Inserts and updates share this one call. The returned id is the new Guid or the edited
        // one.
        await this.context.SaveChangesAsync();
        return entidad.IncidenciaNominaId;
    }

    /// <summary>Borra una incidencia no aplicada. Las ya ligadas a recibo timbrado requieren cancelar primero el CFDI.</summary>
    [HttpDelete("incidencias/{id:guid}")]
    public async Task<ActionResult> BorrarIncidencia(Guid id)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();
        // The lookup is scoped to InquilinoId, just like the update path.
        var entidad = await this.context.IncidenciasNomina.FirstOrDefaultAsync(x => x.IncidenciaNominaId == id && x.InquilinoId == inquilinoId);
        if (entidad is null) return NotFound();
        // Deletion follows the same lock as editing: an Aplicada incident stays until its CFDI is
        // cancelled.
        if (entidad.Aplicada) return BadRequest("La incidencia ya se aplicó al recibo " + entidad.ReciboUuid + "; cancela el CFDI antes de borrarla.");
        this.context.IncidenciasNomina.Remove(entidad);
        await this.context.SaveChangesAsync();
        return NoContent();
    }

    #endregion

    /// <summary>Primer y último día del periodo (mensual o bimestral).</summary>
    private static (DateTime Inicio, DateTime Fin) LimitesPeriodo(int anio, int mes, TipoPeriodoSua tipo)
    {
        // For Bimestral, mes is the bimester number 1–6, and it covers months 2·mes−1 and 2·mes.
        // For example, mes = 2 in 2024 gives 1 March to 30 April. Any value outside 1–6 makes the
        // DateTime constructor throw.
        if (tipo == TipoPeriodoSua.Bimestral)
        {
            var mesInicial = mes * 2 - 1;
            var mesFinal = mes * 2;
            return (new DateTime(anio, mesInicial, 1), new DateTime(anio, mesFinal, DateTime.DaysInMonth(anio, mesFinal)));
        }

        // Monthly periods need mes from 1 to 12. DaysInMonth handles leap years, so February 2024
        // ends on the 29th.
        return (new DateTime(anio, mes, 1), new DateTime(anio, mes, DateTime.DaysInMonth(anio, mes)));
    }

    /// <summary>Días en común entre dos rangos de fechas (inclusivos).</summary>
    private static int DiasTraslape(DateTime iniA, DateTime finA, DateTime iniB, DateTime finB)
    {
        var inicio = iniA > iniB ? iniA : iniB;
        var fin = finA < finB ? finA : finB;
        // The overlap runs from the later start to the earlier end. For example, 10–20 January
        // against 15–31 January gives 15–20 January, which is 6 days. Disjoint ranges give 0.
        return fin < inicio ? 0 : (fin - inicio).Days + 1;
    }

    /// <summary>Días cotizados dentro del periodo considerando fechas de alta y baja.</summary>
    private static int DiasCotizados(DateTime? alta, DateTime? baja, DateTime ini, DateTime fin)
    {
        // The start moves forward to the alta date only when alta falls inside the period.
        // Likewise, the end moves back to the baja date only when baja falls inside it. For
        // example, alta on 10 January with no baja, in a 1–31 January period, gives 22 days. A
        // baja before the period starts gives 0.
        var desde = alta is not null && alta.Value.Date > ini ? alta.Value.Date : ini;
        var hasta = baja is not null && baja.Value.Date < fin ? baja.Value.Date : fin;
        return hasta < desde ? 0 : (hasta - desde).Days + 1;
    }

    /// <summary>Texto del periodo para mostrar al usuario.</summary>
    private static string DescripcionPeriodo(int anio, int mes, TipoPeriodoSua tipo)
    {
        if (tipo == TipoPeriodoSua.Bimestral)
        {
            var mesInicial = mes * 2 - 1;
            var mesFinal = mes * 2;
            // The label uses the first three letters of each month name. For example, mes = 2 in
            // 2024 gives "Bimestre 2 (Mar-Abr) 2024". A mes outside 1–6 indexes past Meses and
            // throws.
            return $"Bimestre {mes} ({Meses[mesInicial].Substring(0, 3)}-{Meses[mesFinal].Substring(0, 3)}) {anio}";
        }

        // The clamp keeps the index valid: mes 13 is labelled Diciembre and mes 0 is labelled
        // Enero.
        return $"{Meses[Math.Clamp(mes, 1, 12)]} {anio}";
    }
}
