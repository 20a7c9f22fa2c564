/*
 * Serves an admin-only API for one tenant's recurring services and their monthly payments. Every
 * action first resolves the caller's tenant through InquilinoActualAsync, and every query filters
 * by that tenant id. Service creation and edits go through GastosService.GuardarServicio. Payments
 * are written here directly, and each payment change also moves the matching pending item for the
 * same service, year and month, all in one SaveChangesAsync call. Services that already have
 * invoices reject payment changes with 409.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Gastos;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Controllers.Pendientes;

/// <summary>
/// Alta y edición de servicios recurrentes y registro de sus pagos mensuales.
/// Un "pago" cierra el pendiente del mismo periodo (pendiente -> estado Completado).
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class ServicioRecurrenteController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;

    public ServicioRecurrenteController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        this.context = context;
        _userManager = userManager;
    }

    /// <summary>
    /// Loads the signed-in user again with its Inquilino included. The null-forgiving operators
    /// assume every caller has a tenant; if one does not, the dereference throws instead of
    /// returning an error response.
    /// </summary>
    private async Task<(Guid inquilinoId, string userId)> InquilinoActualAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        var userLogged = await context.Users
            .Include(x => x.Inquilino)
            .FirstOrDefaultAsync(x => x.Id == user!.Id);
        return (userLogged!.Inquilino!.InquilinoId, user!.Id);
    }

    [HttpGet("mes/{anio:int}/{mes:int}")]
    public async Task<ActionResult<List<ServicioMesDTO>>> GetMes(int anio, int mes)
    {
        // Uses the same bounds as RegistrarPago, so a request such as 2024/13 is rejected before
        // any query runs.
        if (anio < 2000 || anio > 2100 || mes < 1 || mes > 12) return BadRequest("Mes inválido");

        var (inquilinoId, _) = await InquilinoActualAsync();

        // The projection runs in the database. EmpleadoNombre joins the first name and paternal
        // surname and then trims the result, so an empty surname gives "Ana" rather than "Ana ".
        // Pago takes at most one payment for the requested month.
        var servicios = await context.ServiciosRecurrentes.Where(x => x.InquilinoId == inquilinoId)
            .Select(x => new
            {
                Servicio = x,
                EmpleadoNombre = x.Empleado != null
                    ? (x.Empleado.Nombre + " " + x.Empleado.Ap_Paterno).Trim()
                    : null,
                Pago = x.Pagos.FirstOrDefault(p => p.Anio == anio && p.Mes == mes)
            }).ToListAsync();

        // This filter runs on the list already loaded by ToListAsync. A service is shown when
        // CalculoGastos.Corresponde says it is due that month, or when it already has a payment
        // for that month even if its schedule no longer matches. Rows without a payment have null
        // payment fields. Results are ordered by due day, then by name.
        var data = servicios.Where(x => CalculoGastos.Corresponde(x.Servicio, anio, mes) || x.Pago != null)
            .Select(x => new ServicioMesDTO
            {
                ServicioRecurrenteId = x.Servicio.ServicioRecurrenteId,
                Nombre = x.Servicio.Nombre,
                Tipo = x.Servicio.Tipo,
                Proveedor = x.Servicio.Proveedor,
                Referencia = x.Servicio.Referencia,
                DiaLimitePago = x.Servicio.DiaLimitePago,
                MontoEstimado = x.Servicio.MontoEstimado,
                Activo = x.Servicio.Activo,
                Notas = x.Servicio.Notas,
                EmpleadoId = x.Servicio.EmpleadoId,
                EmpleadoNombre = x.EmpleadoNombre,
                ServicioPagoId = x.Pago?.ServicioPagoId,
                MontoPagado = x.Pago?.Monto,
                FechaPago = x.Pago?.FechaPago,
                PagoComentarios = x.Pago?.Comentarios
            }).OrderBy(x => x.DiaLimitePago).ThenBy(x => x.Nombre).ToList();

        return data;
    }

    [HttpPost]
    public async Task<ActionResult<Guid>> Post(ServicioRecurrente servicio)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();
        if (string.IsNullOrWhiteSpace(servicio.Nombre)) return BadRequest("El nombre del servicio es requerido");
        if (servicio.DiaLimitePago < 1 || servicio.DiaLimitePago > 31) return BadRequest("El día límite de pago debe estar entre 1 y 31");

        try
        {
            var dto = ServicioDto(servicio);
            // Any id sent by the client is discarded before saving.
            dto.ServicioRecurrenteId = Guid.Empty;
            return await new GastosService(context, null).GuardarServicio(inquilinoId, dto);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the save becomes a 400 response carrying its
            // message.
            return BadRequest(ex.Message);
        }
    }

    [HttpPut]
    public async Task<ActionResult> Put(ServicioRecurrente servicio)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        // The lookup is untracked and scoped to the tenant, so an id that belongs to another
        // tenant gets 404.
        var actual = await context.ServiciosRecurrentes.AsNoTracking()
            .FirstOrDefaultAsync(x => x.ServicioRecurrenteId == servicio.ServicioRecurrenteId && x.InquilinoId == inquilinoId);
        if (actual == null) return NotFound();

        // The DTO starts from the stored row, so fields not copied below keep their saved values.
        // These include Moneda, Frecuencia, MesCobro, the validity dates and the cost dimensions.
        // Only the fields listed next are taken from the request.
        var dto = ServicioDto(actual);
        dto.Nombre = servicio.Nombre;
        dto.Tipo = servicio.Tipo;
        dto.Proveedor = servicio.Proveedor;
        dto.Referencia = servicio.Referencia;
        dto.DiaLimitePago = servicio.DiaLimitePago;
        dto.MontoEstimado = servicio.MontoEstimado;
        dto.Notas = servicio.Notas;
        dto.Activo = servicio.Activo;
        // The id of a nested Empleado object takes precedence over the flat EmpleadoId.
        dto.EmpleadoId = servicio.Empleado?.EmpleadoId ?? servicio.EmpleadoId;

        try
        {
            await new GastosService(context, null).GuardarServicio(inquilinoId, dto);
            return NoContent();
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Copies every persisted field into the save DTO, with the same preference for the nested
    /// employee id.
    /// </summary>
    private static GastoServicioDTO ServicioDto(ServicioRecurrente s) => new()
    {
        ServicioRecurrenteId = s.ServicioRecurrenteId,
        Nombre = s.Nombre,
        Tipo = s.Tipo,
        Proveedor = s.Proveedor,
        Referencia = s.Referencia,
        DiaLimitePago = s.DiaLimitePago,
        MontoEstimado = s.MontoEstimado,
        Moneda = s.Moneda,
        Frecuencia = s.Frecuencia,
        MesCobro = s.MesCobro,
        VigenciaDesde = s.VigenciaDesde,
        VigenciaHasta = s.VigenciaHasta,
        Activo = s.Activo,
        Notas = s.Notas,
        EmpleadoId = s.Empleado?.EmpleadoId ?? s.EmpleadoId,
        ProveedorClienteId = s.ProveedorClienteId,
        SucursalId = s.SucursalId,
        CentroCostosId = s.CentroCostosId,
        AlmacenId = s.AlmacenId,
        CuentaGastoId = s.CuentaGastoId
    };

    [HttpPost("pago")]
    public async Task<ActionResult> RegistrarPago(RegistrarServicioPagoDTO dto)
    {
        if (dto.Anio < 2000 || dto.Anio > 2100 || dto.Mes < 1 || dto.Mes > 12) return BadRequest("Mes inválido");
        // A zero or negative amount is rejected, so every stored payment is positive.
        if (dto.Monto <= 0) return BadRequest("El monto debe ser mayor a cero");

        var (inquilinoId, userId) = await InquilinoActualAsync();

        var servicio = await context.ServiciosRecurrentes.FirstOrDefaultAsync(x => x.ServicioRecurrenteId == dto.ServicioRecurrenteId && x.InquilinoId == inquilinoId);
        if (servicio == null) return NotFound("Servicio no encontrado");

        // A service with any invoice for this tenant has its payments handled elsewhere, so the
        // request returns 409 before any payment row is touched.
        bool tieneFacturas = await context.GastosFacturas.AnyAsync(x =>
            x.InquilinoId == inquilinoId && x.ServicioRecurrenteId == servicio.ServicioRecurrenteId);
        if (tieneFacturas)
            return Conflict("Este servicio ya usa facturas. Registra o corrige sus pagos en Gastos y servicios.");

        // Treats service, year and month as the key of at most one payment: an existing one is
        // updated, otherwise a new one is added.
        var pago = await context.ServicioPagos.FirstOrDefaultAsync(x =>
            x.InquilinoId == inquilinoId && x.ServicioRecurrenteId == dto.ServicioRecurrenteId && x.Anio == dto.Anio && x.Mes == dto.Mes);

        if (pago == null)
        {
            context.ServicioPagos.Add(new ServicioPago
            {
                ServicioPagoId = Guid.NewGuid(),
                InquilinoId = inquilinoId,
                ServicioRecurrenteId = dto.ServicioRecurrenteId,
                Anio = dto.Anio,
                Mes = dto.Mes,
                Monto = dto.Monto,
                Moneda = servicio.Moneda,
                FechaPago = dto.FechaPago == default ? DateTime.Now : dto.FechaPago,
                Comentarios = dto.Comentarios,
                RegistradoPorUserId = userId
            });
        }
        else
        {
            pago.Monto = dto.Monto;
            // On update, an unset date keeps the stored one, while the amount and comments are
            // always overwritten. The editing user becomes RegistradoPorUserId.
            pago.FechaPago = dto.FechaPago == default ? pago.FechaPago : dto.FechaPago;
            pago.Comentarios = dto.Comentarios;
            pago.RegistradoPorUserId = userId;
        }

        // Cerrar el pendiente del mes si existe
        var pendiente = await context.Pendientes.FirstOrDefaultAsync(x =>
            x.InquilinoId == inquilinoId && x.ServicioRecurrenteId == dto.ServicioRecurrenteId &&
            x.PeriodoAnio == dto.Anio && x.PeriodoMes == dto.Mes && x.Estado != EstadoPendiente.Hecha);
        if (pendiente != null)
        {
            pendiente.Estado = EstadoPendiente.Hecha;
            pendiente.FechaCompletado = DateTime.Now;
        }

        // One save stores the payment and the pending status together.
        await context.SaveChangesAsync();

        return NoContent();
    }

    [HttpDelete("pago/{id:guid}")]
    public async Task<ActionResult> EliminarPago(Guid id)
    {
        var (inquilinoId, _) = await InquilinoActualAsync();

        // The lookup is scoped to the tenant, so a payment id from another tenant returns 404.
        var pago = await context.ServicioPagos.FirstOrDefaultAsync(x => x.ServicioPagoId == id && x.InquilinoId == inquilinoId);
        if (pago == null) return NotFound();

        // The invoice check mirrors RegistrarPago, so payments of an invoiced service cannot be
        // removed here either.
        bool tieneFacturas = await context.GastosFacturas.AnyAsync(x =>
            x.InquilinoId == inquilinoId && x.ServicioRecurrenteId == pago.ServicioRecurrenteId);
        if (tieneFacturas)
            return Conflict("El historial anterior a las facturas se conserva; sus pagos se gestionan en Gastos y servicios.");

        // Only a completed pending item for the same period is reopened, and its completion date
        // is cleared so it reads as open again.
        var pendiente = await context.Pendientes.FirstOrDefaultAsync(x =>
            x.InquilinoId == inquilinoId && x.ServicioRecurrenteId == pago.ServicioRecurrenteId &&
            x.PeriodoAnio == pago.Anio && x.PeriodoMes == pago.Mes && x.Estado == EstadoPendiente.Hecha);
        if (pendiente != null)
        {
            pendiente.Estado = EstadoPendiente.Pendiente;
            pendiente.FechaCompletado = null;
        }

        context.ServicioPagos.Remove(pago);
        // The removal and the reopened pending item are saved in the same call.
        await context.SaveChangesAsync();

        return NoContent();
    }
}
