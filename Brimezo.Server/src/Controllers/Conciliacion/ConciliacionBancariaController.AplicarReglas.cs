/*
 * Handles the reconciliation workflow for one bank-statement import, always scoped to the tenant
 * returned by ObtenerUsuarioEInquilinoAsync. Active rules move pending lines to Clasificado or
 * Ignorado. GenerarPolizas then takes classified lines that have no poliza yet, groups them, and
 * has PolizasBancoBuilder build one header with its details per group, marking those lines
 * Contabilizado. GetResumenDetalle reads the same lines back as totals per ledger account and per
 * customer payment matched by hash. Each write endpoint changes tracked entities in memory and
 * sends everything to the database in a single SaveChangesAsync at the end.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Conciliacion;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Brimezo.Server.Controllers.Conciliacion;

public partial class ConciliacionBancariaController : ControllerBase
{

    [HttpDelete("reglas/{reglaId:guid}")]
    public async Task<ActionResult> EliminarRegla(Guid reglaId)
    {
        // Every endpoint starts by resolving user and tenant. Any error message ends the call with
        // 400 before any data is read.
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // Filtering by tenant as well as by id means a rule of another tenant gets the same 404 as
        // a missing one.
        var regla = await context.ReglasClasificacionBancaria
            .FirstOrDefaultAsync(x => x.ReglaClasificacionBancariaId == reglaId && x.InquilinoId == inquilinoId);
        if (regla == null) return NotFound("No se encontró la regla");

        context.ReglasClasificacionBancaria.Remove(regla);
        await context.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// Aplica las reglas capturadas a los movimientos <b>pendientes</b> de una importación.
    /// Clasifica cada coincidencia a su cuenta contable "obligada"; marca como ignorado solo los que la
    /// regla indica (Accion=ignorar), que después se ven en su chip. Primera regla coincidente por
    /// prioridad; los que no coinciden con ninguna se quedan pendientes.
    /// </summary>
    [HttpPost("aplicar-reglas")]
    public async Task<ActionResult<AplicarReglasResultadoDTO>> AplicarReglas(AplicarReglasDTO dto)
    {
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // Rules are read without tracking because only movements are modified here. Inactive rules
        // never take part.
        var reglas = await context.ReglasClasificacionBancaria.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.Activa)
            .ToListAsync();
        if (reglas.Count == 0)
            return BadRequest("No hay reglas de clasificación activas; configúralas con el botón \"Reglas\"");

        // Only Pendiente lines of this import are candidates, so running again never reclassifies
        // lines that are already classified, ignored or posted.
        var query = context.MovimientosBancarios
            .Where(x => x.InquilinoId == inquilinoId
                     && x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId
                     && x.Estado == EstadoMovimientoBancario.Pendiente);
        // The optional id narrows the run to one line. If that line is not pending or belongs to
        // another import, nothing is loaded and every count stays at zero.
        if (dto.MovimientoBancarioId is not null)
            query = query.Where(x => x.MovimientoBancarioId == dto.MovimientoBancarioId.Value);
        var movimientos = await query.ToListAsync();

        var resultado = new AplicarReglasResultadoDTO();
        foreach (var mov in movimientos)
        {
            // The flag tells the evaluator whether the line is a deposit (Deposito set). A null
            // result leaves the line pending and untouched, with no date or user stamp.
            var regla = ReglaClasificacionEvaluador.PrimeraCoincidencia(reglas, mov.Concepto, mov.Deposito is not null);
            if (regla is null)
            {
                resultado.SinCoincidencia++;
                continue;
            }

            // Any action other than clasificar is handled as ignore. Clearing the ledger account
            // keeps the line out of GenerarPolizas, which requires CuentaContableId.
            if (regla.Accion != AccionReglaClasificacion.CuentaContable)
            {
                // Solo estas quedan en ignorados (con su motivo); no se generan pólizas.
                mov.Estado = EstadoMovimientoBancario.Ignorado;
                mov.CuentaContableId = null;
                // Example: a rule with a blank Motivo and Patron "COMISION" stores "Regla:
                // COMISION".
                mov.MotivoIgnorado = string.IsNullOrWhiteSpace(regla.Motivo) ? $"Regla: {regla.Patron}" : regla.Motivo;
                resultado.Ignorados++;
            }
            else
            {
                // The ledger account comes from the matched rule. GenerarPolizas later needs both
                // this state and this account.
                mov.Estado = EstadoMovimientoBancario.Clasificado;
                mov.CuentaContableId = regla.CuentaContableId;
                mov.MotivoIgnorado = null;
                resultado.Clasificados++;
            }
            // Both outcomes are stamped with local server time and the acting user.
            mov.FechaConciliacion = DateTime.Now;
            mov.ConciliadoPorUserId = user.Id;
        }

        // One save covers every changed line. When nothing matched, nothing is saved and all lines
        // are counted in SinCoincidencia.
        await context.SaveChangesAsync();
        return resultado;
    }

    // Copia repetida: se compila GenerarPolizas de ConciliacionBancariaController.GenerarPolizas.cs
#if false
    // ==========================================================
    // Centro de trabajo — Generar pólizas
    // ==========================================================
    [HttpPost("generar-polizas")]
    public async Task<ActionResult<GenerarPolizasResultadoDTO>> GenerarPolizas(GenerarPolizasDTO dto)
    {
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // The import must belong to the tenant. Its bank account is the fallback for lines that
        // carry none of their own.
        var importacion = await context.ImportacionesEstadoCuenta.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId && x.InquilinoId == inquilinoId);
        if (importacion == null) return NotFound("No se encontró la importación");

        // Todas las cuentas bancarias a las que impacta esta importación (puede abarcar varias).
        var cuentasBancariasIds = (await context.MovimientosBancarios.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId)
            .ToListAsync())
            .Select(x => x.CuentasBancariasId ?? importacion.CuentasBancariasId)
            .Where(x => x.HasValue)
            .Select(x => x.Value)
            .Distinct()
            .ToList();
        // The id list above is built in memory from every line of the import, using each line's
        // own bank account or else the import's. The 400 below fires only when none of those
        // accounts exists for the tenant. A partial set lets the other groups proceed.
        var paraCuenta = await context.CuentasBancarias.AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId && cuentasBancariasIds.Contains(x.CuentasBancariasId))
            .ToListAsync();
        if (paraCuenta.Count == 0)
            return BadRequest("La cuenta bancaria de esta importación no existe o fue eliminada");

        // Selects lines ready for posting: classified, with a ledger account and no poliza. The
        // PolizaId check makes repeat calls skip lines already posted.
        var query = context.MovimientosBancarios
            .Where(x => x.InquilinoId == inquilinoId
                     && x.ImportacionEstadoCuentaId == dto.ImportacionEstadoCuentaId
                     && x.Estado == EstadoMovimientoBancario.Clasificado
                     && x.PolizaId == null
                     && x.CuentaContableId != null);
        if (dto.MovimientoBancarioId is not null)
            query = query.Where(x => x.MovimientoBancarioId == dto.MovimientoBancarioId.Value);
        var movimientos = await query.ToListAsync();

        var resultado = new GenerarPolizasResultadoDTO();
        // Maps each bank account id to that account's ledger account (CuentasContablesId). This is
        // the bank-side account the builders receive.
        var cuentaPorBanco = paraCuenta.ToDictionary(x => x.CuentasBancariasId, x => x.CuentasContablesId);

        // Agrupar por (cuenta bancaria × cuenta contable × tipo).
        var grupos = movimientos
            .GroupBy(x => new
            {
                CuentaBancariaId = (x.CuentasBancariasId ?? importacion.CuentasBancariasId).GetValueOrDefault(),
                CuentaContableId = x.CuentaContableId!.Value,
                dep = x.Deposito is not null
            });

        // Groups are keyed by bank account, classified ledger account and direction. Example:
        // three deposits to bank A classified to X plus one withdrawal from A to X give two groups
        // and two headers.
        foreach (var grupo in grupos)
        {
            // A group whose bank account is not among the loaded accounts is counted in Omitidos.
            // Its lines stay Clasificado without a poliza, ready for a later run.
            if (!cuentaPorBanco.TryGetValue(grupo.Key.CuentaBancariaId, out var cuentaBancariaId))
            {
                resultado.Omitidos += grupo.Count();
                continue;
            }

            // The group is materialized once so the same list feeds the builder and the marking
            // loop.
            var listaGrupo = grupo.ToList();
            var esDeposito = grupo.Key.dep;
            var antesEncabezados = resultado.Encabezados;
            // Deposit groups go to ConstruirPolizaDeposito and the rest to ConstruirPolizaRetiro.
            // Both receive the group's lines, the classified ledger account, the bank's ledger
            // account, the tenant and the user.
            var (encabezado, detalles) = esDeposito
                ? PolizasBancoBuilder.ConstruirPolizaDeposito(
                    listaGrupo, grupo.Key.CuentaContableId, cuentaBancariaId, inquilinoId, user.Id)
                : PolizasBancoBuilder.ConstruirPolizaRetiro(
                    listaGrupo, grupo.Key.CuentaContableId, cuentaBancariaId, inquilinoId, user.Id);

            // Header and details are only queued in the context here. They are written by the
            // single save after the loop.
            context.Encabezados.Add(encabezado);
            context.Detalles.AddRange(detalles);

            foreach (var mov in listaGrupo)
            {
                // EncabezadoId is read after the header is added and before saving, and that value
                // is what each line stores as its link.
                mov.PolizaId = encabezado.EncabezadoId;
                mov.Estado = EstadoMovimientoBancario.Contabilizado;
                // The marker reads "Conciliación bancaria: mov. " plus the line number, " del "
                // and the date as dd/MM/yyyy. The SPEI tracking key is appended after " | " only
                // when present.
                var marcador = MarcadorConciliacion(mov);
                if (!string.IsNullOrWhiteSpace(mov.CveRastreo))
                    marcador += " | Clave rastreo SPEI: " + mov.CveRastreo;
                mov.ReferenciaPoliza = marcador;
                mov.MotivoIgnorado = null;
            }

            // nuevas is the change in header count across this group, which is one. Each group
            // therefore adds one to Depositos or Retiros according to its direction, and adds its
            // line count to Movimientos.
            resultado.Encabezados++;
            var nuevas = resultado.Encabezados - antesEncabezados;
            if (esDeposito) resultado.Depositos += nuevas;
            else resultado.Retiros += nuevas;
            resultado.Movimientos += listaGrupo.Count;
        }

        // Un solo guardado al final: agrupa todos los encabezados y movimientos en una transacción.
        await context.SaveChangesAsync();

        // This check runs after the save and triggers only when no eligible line was found. If
        // lines existed but were all Omitidos, the counts are returned instead of an error.
        if (resultado.Encabezados == 0 && movimientos.Count == 0)
            return BadRequest("No hay movimientos clasificados listos para convertir en póliza");
        return resultado;
    }
#endif

    // ==========================================================
    // Centro de trabajo — Resumen simple de clasificación y pagos
    // ==========================================================
    [HttpGet("resumen-detalle")]
    public async Task<ActionResult<ResumenDetalleDTO>> GetResumenDetalle([FromQuery] Guid importacionId)
    {
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // Loads every line of the import whatever its state. Including the ledger account supplies
        // the number and name shown.
        var movimientos = await context.MovimientosBancarios.AsNoTracking()
            .Include(x => x.CuentaContable)
            .Where(x => x.InquilinoId == inquilinoId && x.ImportacionEstadoCuentaId == importacionId)
            .ToListAsync();

        // Grouping on a nullable id gives unclassified or ignored lines their own "(sin cuenta
        // contable)" row. Total is deposits minus withdrawals with missing amounts as zero;
        // deposits of 1000 and a 250 withdrawal give 750. Numero shows at most four decimals, with
        // trailing zeros dropped. Ordering by absolute value ranks large net outflows alongside
        // large inflows.
        var clasificacion = movimientos
            .GroupBy(x => x.CuentaContableId)
            .Select(g => new ResumenClasificacionDTO
            {
                CuentaContableId = g.Key,
                CuentaNumero = g.First().CuentaContable?.Numero.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                CuentaNombre = g.First().CuentaContable?.Nombre ?? "(sin cuenta contable)",
                Movimientos = g.Count(),
                Total = g.Sum(x => (x.Deposito ?? 0) - (x.Retiro ?? 0))
            })
            .OrderByDescending(x => Math.Abs(x.Total))
            .ToList();

        // Pairs payments with the lines of this import they are linked to (the line's PagoId).
        var clientesBanco = await (
            from pago in context.Pagos.AsNoTracking()
            join mov in context.MovimientosBancarios.AsNoTracking()
                on (Guid?)pago.PagoId equals mov.PagoId
            where mov.InquilinoId == inquilinoId
                  && mov.ImportacionEstadoCuentaId == importacionId
            select new { mov.Deposito, pago.ClienteId, ClienteNombre = pago.Cliente.Nombre }
        ).ToListAsync();

        // Grouping uses both id and name, so one customer stored under two names yields two rows.
        // Total sums the matched lines' deposits only, highest first.
        var clientes = clientesBanco
            .GroupBy(x => new { x.ClienteId, x.ClienteNombre })
            .Select(g => new ResumenClientePagoDTO
            {
                ClienteId = g.Key.ClienteId,
                ClienteNombre = g.Key.ClienteNombre,
                Pagos = g.Count(),
                Total = g.Sum(x => x.Deposito ?? 0)
            })
            .OrderByDescending(x => x.Total)
            .ToList();

        return new ResumenDetalleDTO
        {
            Clasificacion = clasificacion,
            Clientes = clientes
        };
    }

    // ==========================================================
    // Helpers
    // ==========================================================

    /// <summary>Marcador grabado en ReferenciaPoliza: referencia al movimiento bancario de origen.</summary>
    private static string MarcadorConciliacion(MovimientoBancario mov) =>
        $"Conciliación bancaria: mov. {mov.NumeroMovimiento} del {mov.Fecha:dd/MM/yyyy}";

    /// <summary>
    /// Blank or null text gives an empty string. Runs of two or more whitespace characters become
    /// one space, while a single tab or newline stays as it is. Text longer than largo is cut and
    /// gets an ellipsis, so the result can be largo + 1 characters: "  ABC   DEF " with largo 5
    /// gives "ABC D…".
    /// </summary>
    private static string? Resumir(string? texto, int largo)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var normalizado = Regex.Replace(texto, @"\s{2,}", " ").Trim();
        return normalizado.Length <= largo ? normalizado : normalizado[..largo] + "…";
    }

    /// <summary>Hash para detectar duplicados.</summary>
    private static string CalcularHash(Guid inquilinoId, MovimientoBancarioParseado m)
    {
        // Fields are joined with "|" and amounts use invariant culture, so the same movement
        // hashes alike on any server culture. The date keeps only year, month and day. A missing
        // number or amount contributes an empty field.
        var crudo = string.Join("|",
            inquilinoId.ToString("N"),
            m.NumeroMovimiento ?? string.Empty,
            m.Fecha.ToString("yyyyMMdd"),
            m.Retiro?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            m.Deposito?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
        // Se desambigua además por el texto de unicidad del movimiento, si lo hay.
        if (!string.IsNullOrEmpty(m.TextoUnicidad))
            crudo += "|" + m.TextoUnicidad;

        // Returns SHA-256 of the UTF-8 text as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(crudo)));
    }

    /// <summary>
    /// Copies a parsed line into the DTO, joining detected folios with commas or leaving null when
    /// there are none. The caller supplies the duplicate flag.
    /// </summary>
    private static MovimientoBancarioDTO MapearParseado(MovimientoBancarioParseado m, bool esDuplicado) => new()
    {
        NumeroMovimiento = m.NumeroMovimiento,
        Fecha = m.Fecha,
        CodigoTransaccion = m.CodigoTransaccion,
        Concepto = m.Concepto,
        Retiro = m.Retiro,
        Deposito = m.Deposito,
        Saldo = m.Saldo,
        EsCheque = m.EsCheque,
        RfcDetectado = m.RfcDetectado,
        NombreDetectado = m.NombreDetectado,
        CveRastreo = m.CveRastreo,
        Referencia = m.Referencia,
        FoliosDetectados = m.FoliosDetectados.Any() ? string.Join(",", m.FoliosDetectados) : null,
        CuentaContraparte = m.CuentaContraparte,
        BancoContraparte = m.BancoContraparte,
        EsDuplicado = esDuplicado
    };
}
