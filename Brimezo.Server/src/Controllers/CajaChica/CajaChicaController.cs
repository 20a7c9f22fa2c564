/*
 * Serves the petty-cash API for the tenant of the signed-in user: cash movements with filters and
 * a running balance, the cost-center catalog, the supplier list, and freight waybills priced in
 * dollars and converted to pesos. Every endpoint first calls InquilinoActualAsync, and every read,
 * lookup and write is then limited to that tenant's InquilinoId. GetMovimientos reuses
 * CalcularSaldoAsync so each query also returns the balance. Waybills can point at a cash
 * movement, and EliminarMovimiento refuses to delete a movement that a waybill points at.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.ClienteModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.CajaChica
{
    /// <summary>
    /// Every action needs a Bearer-authenticated caller in the admin role; there are no per-action
    /// overrides.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CajaChicaController : ControllerBase
    {
        /// <summary>
        /// One EF context per request; each write action changes tracked entities and saves once at
        /// the end.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public CajaChicaController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>Inquilino del usuario autenticado.</summary>
        private async Task<(Guid inquilinoId, string userId)> InquilinoActualAsync()
        {
            // GetUserAsync resolves the user from the request's claims, then the same user is
            // loaded again through the context so the Inquilino navigation can be included.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var inq  = await context.Users.Where(x => x.Id == user!.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();
            // Returns the tenant id used to scope every query and the user id that is stored as
            // the creator of new rows.
            return (inq!.Inquilino.InquilinoId, user!.Id);
        }

        /// <summary>
        /// Saldo de la caja chica del inquilino: totales de entradas, gastos y ajustes, el saldo
        /// resultante (entradas - gastos + ajustes) y la fecha de pago más reciente.
        /// </summary>
        private async Task<Brimezo.Shared.DTOs.CajaChicaSaldoDTO> CalcularSaldoAsync(Guid inquilinoId)
        {
            // GroupBy on a constant puts all of the tenant's rows in one group, so one query
            // returns every total; the nullable decimal casts make an empty subset sum to null,
            // which becomes 0.
            var dt = await context.CajaChicaMovimientos
                .Where(x => x.InquilinoId == inquilinoId)
                .GroupBy(_ => 1)
                .Select(g => new
                {
                    Entradas = g.Where(x => x.Tipo == TipoMovimientoCaja.Fondeo).Sum(x => (decimal?)x.Monto) ?? 0,
                    Gastos   = g.Where(x => x.Tipo == TipoMovimientoCaja.Gasto).Sum(x => (decimal?)x.Monto) ?? 0,
                    Ajustes  = g.Where(x => x.Tipo == TipoMovimientoCaja.Ajuste).Sum(x => (decimal?)x.Monto) ?? 0,
                    Ultimo   = g.Max(x => (DateTime?)x.FechaPago),
                })
                .FirstOrDefaultAsync();

            // With no movements at all the query yields null and every figure falls back to 0 with
            // no date; e.g. entradas 1000, gastos 300, ajustes -50 give a saldo of 650.
            return new Brimezo.Shared.DTOs.CajaChicaSaldoDTO
            {
                TotalEntradas = dt?.Entradas ?? 0,
                TotalGastos   = dt?.Gastos ?? 0,
                TotalAjustes  = dt?.Ajustes ?? 0,
                Saldo         = (dt?.Entradas ?? 0) - (dt?.Gastos ?? 0) + (dt?.Ajustes ?? 0),
                UltimoMovimiento = dt?.Ultimo,
            };
        }

        /// <summary>Consulta de movimientos con filtros y total de lo filtrado.</summary>
        [HttpGet("movimientos")]
        public async Task<ActionResult<Brimezo.Shared.DTOs.CajaChicaConsultaDTO>> GetMovimientos(
            [FromQuery] DateTime? desde,
            [FromQuery] DateTime? hasta,
            [FromQuery] Guid? centroCostosId,
            [FromQuery] string? persona,
            [FromQuery] TipoMovimientoCaja? tipo)
        {
            // Filters are optional and stack as AND conditions; any that are omitted leave the
            // query unrestricted on that field.
            var (inquilinoId, _) = await InquilinoActualAsync();

            var q = context.CajaChicaMovimientos.Where(x => x.InquilinoId == inquilinoId);
            // Only the date part of desde counts, so the range starts at midnight of that day.
            if (desde != null)       q = q.Where(x => x.FechaPago >= desde.Value.Date);
            // The upper bound is exclusive at the next midnight, so a hasta of the 5th at 14:30
            // still includes every movement of the 5th.
            if (hasta != null)       q = q.Where(x => x.FechaPago < hasta.Value.Date.AddDays(1));
            if (centroCostosId != null) q = q.Where(x => x.CentroCostosId == centroCostosId);
            // Substring match on Persona; blank or whitespace input is ignored rather than
            // matching everything.
            if (!string.IsNullOrWhiteSpace(persona)) q = q.Where(x => x.Persona.Contains(persona!));
            // The type is compared through its integer value.
            if (tipo != null)        q = q.Where(x => (int)x.Tipo == (int)tipo);

            // Newest payment date first; movements on the same payment date are ordered by
            // creation time, newest first.
            var movimientos = await q
                .OrderByDescending(x => x.FechaPago)
                .ThenByDescending(x => x.FechaCreacion)
                .Select(x => new Brimezo.Shared.DTOs.CajaChicaMovimientoDTO
                {
                    CajaChicaMovimientoId = x.CajaChicaMovimientoId,
                    Tipo            = x.Tipo,
                    Persona         = x.Persona,
                    Concepto        = x.Concepto,
                    CentroCostosId  = x.CentroCostosId,
                    CentroCostosNombre = x.CentroCostos != null ? x.CentroCostos.Nombre : null,
                    Dias            = x.Dias,
                    Semana          = x.Semana,
                    EsGasolina      = x.EsGasolina,
                    Monto           = x.Monto,
                    FechaPago       = x.FechaPago,
                    Comentario      = x.Comentario,
                    OrigenImportacion = x.OrigenImportacion,
                })
                .ToListAsync();

            // The balance always covers all of the tenant's movements and ignores the filters,
            // while the count and total come from the filtered list.
            return new Brimezo.Shared.DTOs.CajaChicaConsultaDTO
            {
                Saldo              = await CalcularSaldoAsync(inquilinoId),
                TotalRegistros     = movimientos.Count,
                TotalFiltrado      = movimientos.Where(x => x.Tipo == TipoMovimientoCaja.Gasto).Sum(x => x.Monto),
                Movimientos        = movimientos,
            };
        }

        /// <summary>Alta/edición de un movimiento.</summary>
        [HttpPost("movimientos")]
        public async Task<ActionResult<Guid>> GuardarMovimiento(Brimezo.Shared.DTOs.GuardarMovimientoCajaDTO dto)
        {
            // A null CajaChicaMovimientoId in the DTO creates a movement; a value edits that
            // movement of the same tenant.
            var (inquilinoId, userId) = await InquilinoActualAsync();

            // Zero is rejected for every type; negative amounts pass only for Ajuste, and because
            // CalcularSaldoAsync adds adjustments, a negative adjustment lowers the balance.
            if (dto.Monto == 0m)
                return BadRequest("El monto no puede ser cero");
            if (dto.Tipo != TipoMovimientoCaja.Ajuste && dto.Monto < 0)
                return BadRequest("Solo los ajustes pueden tener monto negativo");
            // At least one of Persona or Concepto must contain non-whitespace text.
            if (string.IsNullOrWhiteSpace(dto.Persona) && string.IsNullOrWhiteSpace(dto.Concepto))
                return BadRequest("Captura al menos la persona o el concepto");

            // A cost center is optional, but one that is given must belong to this tenant;
            // inactive centers are not rejected here.
            if (dto.CentroCostosId != null
                && !await context.CentrosCostos.AnyAsync(x => x.CentroCostosId == dto.CentroCostosId && x.InquilinoId == inquilinoId))
                return BadRequest("Centro de costos no válido");

            CajaChicaMovimiento mov;
            if (dto.CajaChicaMovimientoId != null)
            {
                // Looking the movement up by both id and tenant makes another tenant's id return
                // NotFound.
                mov = await context.CajaChicaMovimientos
                    .FirstOrDefaultAsync(x => x.CajaChicaMovimientoId == dto.CajaChicaMovimientoId && x.InquilinoId == inquilinoId);
                if (mov == null)
                    return NotFound();
            }
            else
            {
                // Id, tenant, creation time and creator are set only on creation and stay the same
                // on later edits.
                mov = new CajaChicaMovimiento
                {
                    CajaChicaMovimientoId = Guid.NewGuid(),
                    InquilinoId = inquilinoId,
                    FechaCreacion = DateTime.Now,
                    CreadoPorUserId = userId,
                };
                context.CajaChicaMovimientos.Add(mov);
            }

            // All editable fields are overwritten from the DTO on both create and edit, so a field
            // the client leaves out becomes null or default.
            mov.Tipo           = dto.Tipo;
            mov.Persona        = dto.Persona?.Trim();
            mov.Concepto       = dto.Concepto?.Trim();
            mov.CentroCostosId = dto.CentroCostosId;
            mov.Dias           = dto.Dias;
            mov.Semana         = dto.Semana?.Trim();
            mov.EsGasolina     = dto.EsGasolina;
            mov.Monto          = dto.Monto;
            // The time of day is dropped so FechaPago lines up with the whole-day filters in
            // GetMovimientos.
            mov.FechaPago      = dto.FechaPago.Date;
            mov.Comentario     = dto.Comentario?.Trim();

            await context.SaveChangesAsync();
            // Returns the id, which is new on creation or unchanged on edit.
            return mov.CajaChicaMovimientoId;
        }

        /// <summary>Elimina un movimiento.</summary>
        [HttpDelete("movimientos/{id}")]
        public async Task<ActionResult> EliminarMovimiento(Guid id)
        {
            // Only a movement of the caller's tenant can be removed; any other id gives NotFound.
            var (inquilinoId, _) = await InquilinoActualAsync();

            var mov = await context.CajaChicaMovimientos
                .FirstOrDefaultAsync(x => x.CajaChicaMovimientoId == id && x.InquilinoId == inquilinoId);
            if (mov == null)
                return NotFound();

            // A waybill that references this movement blocks the delete until the waybill's
            // CajaChicaMovimientoId is cleared through GuardarFlete.
            var pagaGuia = await context.GuiasFlete.AnyAsync(x => x.CajaChicaMovimientoId == id);
            if (pagaGuia)
                return BadRequest("Este movimiento pagó una guía de flete; desliga la guía antes de eliminarlo");

            context.CajaChicaMovimientos.Remove(mov);
            await context.SaveChangesAsync();
            return NoContent();
        }

        // ==================== Catálogo de centros de costos ====================

        [HttpGet("centros")]
        public async Task<ActionResult<List<CentroCostosDTO>>> GetCentros([FromQuery] bool incluirInactivos = false)
        {
            // By default only active centers are listed; incluirInactivos=true returns all of
            // them, ordered by name.
            var (inquilinoId, _) = await InquilinoActualAsync();
            return await context.CentrosCostos
                .Where(x => x.InquilinoId == inquilinoId && (incluirInactivos || x.Activo))
                .OrderBy(x => x.Nombre)
                .Select(x => new CentroCostosDTO { CentroCostosId = x.CentroCostosId, Nombre = x.Nombre, Activo = x.Activo })
                .ToListAsync();
        }

        /// <summary>
        /// A CentroCostosId of Guid.Empty creates a center; any other value edits an existing
        /// center of this tenant.
        /// </summary>
        [HttpPost("centros")]
        public async Task<ActionResult<Guid>> GuardarCentro(CentroCostosDTO dto)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();

            if (string.IsNullOrWhiteSpace(dto.Nombre))
                return BadRequest("El nombre es requerido");

            // Names are stored trimmed, and the duplicate check uses the trimmed name.
            var nombre = dto.Nombre.Trim();
            // The id exclusion lets an edit keep its own name; on creation the id is Guid.Empty,
            // so every existing center of the tenant counts as a duplicate candidate.
            var duplicado = await context.CentrosCostos.AnyAsync(x =>
                x.InquilinoId == inquilinoId && x.Nombre == nombre && x.CentroCostosId != dto.CentroCostosId);
            if (duplicado)
                return BadRequest($"Ya existe el centro de costos \"{nombre}\"");

            CentroCostos centro;
            if (dto.CentroCostosId != Guid.Empty)
            {
                centro = await context.CentrosCostos
                    .FirstOrDefaultAsync(x => x.CentroCostosId == dto.CentroCostosId && x.InquilinoId == inquilinoId);
                if (centro == null)
                    return NotFound();
            }
            else
            {
                centro = new CentroCostos { CentroCostosId = Guid.NewGuid(), InquilinoId = inquilinoId };
                context.CentrosCostos.Add(centro);
            }

            // Activo comes from the DTO on both create and edit, so a center can be deactivated by
            // saving it with Activo false.
            centro.Nombre = nombre;
            centro.Activo = dto.Activo;
            await context.SaveChangesAsync();
            return centro.CentroCostosId;
        }

        /// <summary>
        /// Suppliers are tenant clients flagged as Proveedor, returned in the cost-center shape:
        /// ClienteId goes in CentroCostosId and Activo is always true.
        /// </summary>
        [HttpGet("proveedores")]
        public async Task<ActionResult<List<CentroCostosDTO>>> GetProveedores()
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            return await context.Clientes
                .Where(x => x.InquilinoId == inquilinoId && x.ClienteProveedor == ClienteProveedor.Proveedor)
                .OrderBy(x => x.Nombre)
                .Select(x => new CentroCostosDTO { CentroCostosId = x.ClienteId, Nombre = x.Nombre, Activo = true })
                .ToListAsync();
        }

        // ==================== Fletes (guías, conversión a pesos) ====================

        [HttpGet("fletes")]
        public async Task<ActionResult<List<GuiaFleteDTO>>> GetFletes(
            [FromQuery] Guid? proveedorClienteId,
            [FromQuery] bool soloNoPagadas = false)
        {
            // proveedorClienteId and soloNoPagadas are optional filters that combine; with
            // neither, every waybill of the tenant is returned.
            var (inquilinoId, _) = await InquilinoActualAsync();

            var q = context.GuiasFlete.Where(x => x.InquilinoId == inquilinoId);
            if (proveedorClienteId != null) q = q.Where(x => x.ProveedorClienteId == proveedorClienteId);
            if (soloNoPagadas)              q = q.Where(x => !x.Pagada);

            // Waybills without a shipping date sort as DateTime.MinValue, so they come last; ties
            // are ordered by creation time, newest first.
            return await q
                .OrderByDescending(x => x.FechaEmbarque ?? DateTime.MinValue)
                .ThenByDescending(x => x.FechaCreacion)
                .Select(x => new GuiaFleteDTO
                {
                    GuiaFleteId         = x.GuiaFleteId,
                    ProveedorClienteId  = x.ProveedorClienteId,
                    ProveedorNombre     = x.Proveedor != null ? x.Proveedor.Nombre : null,
                    NumeroGuia          = x.NumeroGuia,
                    FechaEmbarque       = x.FechaEmbarque,
                    MontoUsd            = x.MontoUsd,
                    TipoCambio          = x.TipoCambio,
                    ConversionMxn       = x.ConversionMxn,
                    EnvioPaqueteriaMxn  = x.EnvioPaqueteriaMxn,
                    TotalMxn            = x.TotalMxn,
                    FechaPago           = x.FechaPago,
                    Pagada              = x.Pagada,
                    Notas               = x.Notas,
                    CajaChicaMovimientoId = x.CajaChicaMovimientoId,
                })
                .ToListAsync();
        }

        /// <summary>
        /// A null GuiaFleteId creates a waybill; a value edits that waybill of the same tenant.
        /// </summary>
        [HttpPost("fletes")]
        public async Task<ActionResult<Guid>> GuardarFlete(Brimezo.Shared.DTOs.GuardarGuiaFleteDTO dto)
        {
            var (inquilinoId, userId) = await InquilinoActualAsync();

            // The supplier must be a client of this tenant flagged as Proveedor.
            var proveedorOk = await context.Clientes
                .AnyAsync(x => x.ClienteId == dto.ProveedorClienteId && x.InquilinoId == inquilinoId
                    && x.ClienteProveedor == ClienteProveedor.Proveedor);
            if (!proveedorOk)
                return BadRequest("Proveedor no válido");

            // Zero amounts are allowed here, unlike cash movements; only negative values are
            // rejected.
            if (dto.MontoUsd < 0 || dto.TipoCambio < 0 || dto.EnvioPaqueteriaMxn < 0)
                return BadRequest("Los montos no pueden ser negativos");

            // The linked cash movement is optional but must belong to this tenant; its type and
            // amount are not compared with the waybill.
            if (dto.CajaChicaMovimientoId != null
                && !await context.CajaChicaMovimientos.AnyAsync(x => x.CajaChicaMovimientoId == dto.CajaChicaMovimientoId && x.InquilinoId == inquilinoId))
                return BadRequest("Movimiento de caja no válido");

            GuiaFlete guia;
            if (dto.GuiaFleteId != null)
            {
                guia = await context.GuiasFlete.FirstOrDefaultAsync(x => x.GuiaFleteId == dto.GuiaFleteId && x.InquilinoId == inquilinoId);
                if (guia == null)
                    return NotFound();
            }
            else
            {
                // Id, tenant, creation time and creator are fixed on creation and stay the same on
                // later edits.
                guia = new GuiaFlete { GuiaFleteId = Guid.NewGuid(), InquilinoId = inquilinoId, FechaCreacion = DateTime.Now, CreadoPorUserId = userId };
                context.GuiasFlete.Add(guia);
            }

            guia.ProveedorClienteId = dto.ProveedorClienteId;
            guia.NumeroGuia         = string.IsNullOrWhiteSpace(dto.NumeroGuia) ? null : dto.NumeroGuia.Trim();
            guia.FechaEmbarque      = dto.FechaEmbarque;
            guia.MontoUsd           = dto.MontoUsd;
            guia.TipoCambio         = dto.TipoCambio;
            // The peso amounts are always computed on the server from the DTO's dollar amount and
            // rate: 100 USD at 17.25 gives 1725.0000, and adding 150 of shipping gives a TotalMxn
            // of 1875.
            guia.ConversionMxn      = Math.Round(dto.MontoUsd * dto.TipoCambio, 4);
            guia.EnvioPaqueteriaMxn = dto.EnvioPaqueteriaMxn;
            guia.TotalMxn           = guia.ConversionMxn + dto.EnvioPaqueteriaMxn;
            guia.FechaPago          = dto.FechaPago;
            // Pagada and FechaPago are taken as sent; unlike MarcarPagada, saving a paid waybill
            // with no payment date leaves FechaPago null.
            guia.Pagada             = dto.Pagada;
            guia.Notas              = dto.Notas?.Trim();
            guia.CajaChicaMovimientoId = dto.CajaChicaMovimientoId;

            await context.SaveChangesAsync();
            return guia.GuiaFleteId;
        }

        /// <summary>
        /// pagada defaults to true; passing false un-marks the waybill.
        /// </summary>
        [HttpPut("fletes/{id}/pagada")]
        public async Task<ActionResult> MarcarPagada(Guid id, [FromQuery] bool pagada = true)
        {
            var (inquilinoId, _) = await InquilinoActualAsync();
            var guia = await context.GuiasFlete.FirstOrDefaultAsync(x => x.GuiaFleteId == id && x.InquilinoId == inquilinoId);
            if (guia == null)
                return NotFound();
            guia.Pagada = pagada;
            // Today's date is filled in only when marking paid and no payment date exists;
            // un-marking leaves FechaPago unchanged.
            if (pagada && guia.FechaPago == null)
                guia.FechaPago = DateTime.Today;
            await context.SaveChangesAsync();
            return NoContent();
        }
    }
}
