/*
 * Gives admin endpoints, scoped to the signed-in user's tenant, that post accepted orders and
 * collection payments in batches, build one order's statement, and check every accepted order's
 * postings. Every action first resolves user and tenant through ObtenerUsuarioEInquilinoAsync, and
 * the batch and checker actions also require ValidarListoAsync to pass. The batch actions page
 * over a fixed ordering and return the total so the client can keep calling until done. Statement
 * and checker both map account keys to the tenant's assigned account ids and add up Cargo and
 * Abono per account from the lines of the posted journal entries (PolizaconMovimiento).
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Contabilidad;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresCuentasBancarias;

/// <summary>
/// Contabilidad automática desde órdenes. La póliza se materializa en las tablas
/// PolizaContable/MovimientoPoliza.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class ContabilidadController : ControllerBase
{
    /// <summary>Orígenes del motor de órdenes.</summary>
    private static readonly OrigenPoliza[] OrigenesMotor =
        Enum.GetValues<OrigenPoliza>()
            .Where(o => o is not OrigenPoliza.Manual and not OrigenPoliza.Respaldo)
            .ToArray();

    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Posting service that answers whether order accounting is active, reports configuration
    /// errors and posts single orders or payments, always given the tenant id taken from the
    /// session.
    /// </summary>
    private readonly IPolizaOrdenService polizas;

    public ContabilidadController(ApplicationDbContext context, UserManager<ApplicationUser> userManager,
        IPolizaOrdenService polizas)
    {
        this.context = context;
        _userManager = userManager;
        this.polizas = polizas;
    }

    /// <summary>
    /// Returns an error message instead of throwing; callers must check error first, since user and
    /// tenant are only meaningful when error is null.
    /// </summary>
    private async Task<(ApplicationUser? user, Guid inquilinoId, string? error)> ObtenerUsuarioEInquilinoAsync()
    {
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null) return (null, Guid.Empty, "Sesión inválida, favor de iniciar sesión de nuevo");
        // The user is reloaded with Include so the Inquilino navigation is loaded and a user
        // without a tenant can be rejected.
        var usuario = await context.Users.Include(x => x.Inquilino).FirstOrDefaultAsync(x => x.Id == user.Id);
        if (usuario?.Inquilino == null) return (null, Guid.Empty, "Este usuario no pertenece a ninguna empresa");
        return (user, usuario.Inquilino.InquilinoId, null);
    }

    /// <summary>
    /// Returns null only when accounting is active and the service reports no configuration error;
    /// an inactive tenant gets the activation message and its configuration is never checked.
    /// </summary>
    private async Task<string?> ValidarListoAsync(Guid inquilinoId)
    {
        if (!await polizas.ActivaAsync(inquilinoId))
            return "La contabilidad de órdenes no está activa; actívala en /configuracion-contable";
        return await polizas.ErrorDeConfiguracionAsync(inquilinoId);
    }

    /// <summary>
    /// Sincronización manual de un rango de pólizas de órdenes aceptadas. El cliente
    /// pagina con saltar/tomar.
    /// </summary>
    [HttpPost("sincronizar-ordenes")]
    public async Task<ActionResult<SincronizacionLoteResultadoDTO>> SincronizarOrdenes(
        [FromQuery] int saltar = 0, [FromQuery] int tomar = 200)
    {
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        var errorRequisitos = await ValidarListoAsync(inquilinoId);
        if (errorRequisitos != null) return BadRequest(errorRequisitos);

        // Bounds the page, e.g. tomar=0 becomes 1, tomar=1000 becomes 500 and saltar=-5 becomes 0.
        tomar = Math.Clamp(tomar, 1, 500);
        saltar = Math.Max(0, saltar);

        // Total is counted over the same filter before paging, so the client can advance saltar by
        // tomar until it reaches Total.
        var aceptadas = context.Ordenes.Where(x => x.InquilinoId == inquilinoId && x.Aceptada);
        var resultado = new SincronizacionLoteResultadoDTO
        {
            Saltar = saltar,
            Total = await aceptadas.CountAsync(),
        };

        // Ordering by date and then by id gives a deterministic sequence, so consecutive pages
        // neither repeat nor skip orders while the set is unchanged.
        var lote = await aceptadas
            .OrderBy(x => x.FechaOrden).ThenBy(x => x.OrdenId)
            .Skip(saltar).Take(tomar)
            .Select(x => x.OrdenId)
            .ToListAsync();

        foreach (var ordenId in lote)
        {
            try
            {
                // user is non-null here because a null error always comes with a user.
                await polizas.SincronizarOrdenAsync(inquilinoId, ordenId, user!.Id);
            }
            catch (Exception ex)
            {
                // Una orden con error no detiene el lote — se reporta al final
                if (resultado.Errores.Count < 20)
                    resultado.Errores.Add($"Orden {ordenId}: {ex.Message}");
            }
            // Failed orders are counted too, so Procesados always equals the page size; only the
            // first 20 error messages are kept, but every failure is still counted.
            resultado.Procesados++;
        }

        return resultado;
    }

    /// <summary>Sincronización manual de un rango de cobros de órdenes.</summary>
    [HttpPost("sincronizar-pagos")]
    public async Task<ActionResult<SincronizacionLoteResultadoDTO>> SincronizarPagos(
        [FromQuery] int saltar = 0, [FromQuery] int tomar = 200)
    {
        var (user, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        var errorRequisitos = await ValidarListoAsync(inquilinoId);
        if (errorRequisitos != null) return BadRequest(errorRequisitos);

        tomar = Math.Clamp(tomar, 1, 500);
        saltar = Math.Max(0, saltar);

        // Only payments whose effect is Cobro are taken, and the tenant is matched through the
        // payment's client.
        var cobros = context.Pagos.Where(x => x.Cliente.InquilinoId == inquilinoId && x.EfectoDelPago == EfectoDelPago.debe);
        var resultado = new SincronizacionLoteResultadoDTO
        {
            Saltar = saltar,
            Total = await cobros.CountAsync(),
        };

        // Same deterministic paging as orders, by payment date and then id.
        var lote = await cobros
            .OrderBy(x => x.FechaPago).ThenBy(x => x.PagoId)
            .Skip(saltar).Take(tomar)
            .Select(x => x.PagoId)
            .ToListAsync();

        foreach (var pagoId in lote)
        {
            try
            {
                await polizas.SincronizarPagoAsync(inquilinoId, pagoId, user!.Id);
            }
            catch (Exception ex)
            {
                // Same cap of 20 messages; a failing payment does not stop the batch.
                if (resultado.Errores.Count < 20)
                    resultado.Errores.Add($"Pago {pagoId}: {ex.Message}");
            }
            resultado.Procesados++;
        }

        return resultado;
    }

    /// <summary>
    /// Estado de cuenta de una orden, derivado de las pólizas de contabilidad: cruza
    /// los cargos de la cuenta de clientes con sus abonos.
    /// </summary>
    [HttpGet("orden/{ordenId:guid}/estado-cuenta")]
    public async Task<ActionResult<EstadoCuentaOrdenDTO>> EstadoCuentaOrden(Guid ordenId)
    {
        var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        // An order belonging to another tenant is answered exactly like a missing one.
        if (!await context.Ordenes.AnyAsync(x => x.OrdenId == ordenId && x.InquilinoId == inquilinoId))
            return NotFound($"No se encontró la orden {ordenId}");

        var asignaciones = await context.Set<CuentaContableAsignacion>()
            .Where(x => x.InquilinoId == inquilinoId).ToListAsync();
        // Picks the first assignment with the key, or Guid.Empty when the tenant has not assigned
        // that account.
        Guid Cuenta(string llave) => asignaciones.FirstOrDefault(x => x.Llave == llave)?.CuentasContablesId ?? Guid.Empty;
        var cuentaClientes = Cuenta(LlavesContables.CuentaClienteId);
        var cuentaIva = Cuenta(LlavesContables.IvaPendienteId);
        var cuentaRetIsr = Cuenta(LlavesContables.RetensionIsrId);
        // Without a client account no line can count as a bill or payment, so an empty statement
        // with zero totals is returned instead of an error.
        if (cuentaClientes == Guid.Empty)
            return Ok(new EstadoCuentaOrdenDTO { OrdenId = ordenId });

        var lineas = await context.PolizaconMovimiento
            .Where(x => x.MovimientoPoliza.InquilinoId == inquilinoId && x.MovimientoPoliza.OrdenId == ordenId)
            .Select(x => new
            {
                x.PolizaContable.Fecha,
                PolizaTipo = (int?)x.PolizaContable.Tipodepoliza ?? 0,
                x.PolizaContable.Origen,
                x.MovimientoPoliza.Concepto,
                x.MovimientoPoliza.CuentasContablesId,
                x.MovimientoPoliza.Cargo,
                LlaveLiquidacion = x.MovimientoPoliza.Referencia,
                x.MovimientoPoliza.Abono,
            }).ToListAsync();

        var facturado = 0m;
        var ivaGeneradoFactura = 0m;
        var pagado = 0m;
        var retIsrAlPagar = 0m;
        var ivaCausadoAlCobrar = 0m;
        var pagos = new List<PagoOrdenDTO>();

        foreach (var linea in lineas)
        {
            if (linea.CuentasContablesId == cuentaClientes)
            {
                // On the client account a positive Cargo marks a billing line; anything else is
                // treated as a payment and its Abono is used, e.g. Cargo 1160 gives a bill of 1160
                // and Cargo 0 with Abono 500 gives a payment of 500.
                var esFactura = linea.Cargo > 0;
                var fila = new PagoOrdenDTO
                {
                    TipoPoliza = (Tipodepoliza)linea.PolizaTipo,
                    Origen = linea.Origen,
                    Concepto = linea.Concepto,
                    Fecha = linea.Fecha,
                    Monto = esFactura ? linea.Cargo : linea.Abono,
                    EsFactura = esFactura,
                    LlaveLiquidacion = linea.LlaveLiquidacion,
                };

                if (esFactura)
                    facturado += linea.Cargo;
                else
                    pagado += linea.Abono;

                pagos.Add(fila);
            }
            else if (linea.CuentasContablesId == cuentaIva)
            {
                // On the IVA account, credits add to IVA generated on invoicing and debits add to
                // IVA caused on collection.
                ivaGeneradoFactura += linea.Abono;
                ivaCausadoAlCobrar += linea.Cargo;
            }
            else if (linea.CuentasContablesId == cuentaRetIsr)
            {
                // Net debit of the ISR retention account, e.g. Cargo 100 and Abono 0 add 100, a
                // reversing line with Abono 100 brings it back to 0.
                retIsrAlPagar += linea.Cargo - linea.Abono;
            }
        }

        // Rounding happens once, after all lines are summed, so per-line fractions are not rounded
        // separately.
        facturado = Math.Round(facturado, 2);
        pagado = Math.Round(pagado, 2);
        ivaGeneradoFactura = Math.Round(ivaGeneradoFactura, 2);
        ivaCausadoAlCobrar = Math.Round(ivaCausadoAlCobrar, 2);
        retIsrAlPagar = Math.Round(retIsrAlPagar, 2);

        // Computed from the already rounded totals, e.g. 1160.00 billed and 500.00 paid give
        // 660.00; a negative value means more was paid than billed.
        var saldo = Math.Round(facturado - pagado, 2);

        return Ok(new EstadoCuentaOrdenDTO
        {
            OrdenId = ordenId,
            TotalFacturado = facturado,
            TotalPagado = pagado,
            Saldo = saldo,
            IvaGeneradoFactura = ivaGeneradoFactura,
            IvaCausadoAlCobrar = ivaCausadoAlCobrar,
            RetIsrAlPagar = retIsrAlPagar,
            Pagos = pagos,
        });
    }

    /// <summary>
    /// Verificador interno de pólizas: por cada orden aceptada revisa lo que el motor
    /// contabilizó y marca las que no tienen póliza o no cuadran.
    /// </summary>
    [HttpGet("verificador")]
    public async Task<ActionResult<VerificadorResultadoDTO>> Verificador([FromQuery] bool soloDiferencias = true)
    {
        var (_, inquilinoId, error) = await ObtenerUsuarioEInquilinoAsync();
        if (error != null) return BadRequest(error);

        var errorRequisitos = await ValidarListoAsync(inquilinoId);
        if (errorRequisitos != null) return BadRequest(errorRequisitos);

        var asignaciones = await context.Set<CuentaContableAsignacion>()
            .Where(x => x.InquilinoId == inquilinoId).ToListAsync();
        Guid Cuenta(string llave) => asignaciones.FirstOrDefault(x => x.Llave == llave)?.CuentasContablesId ?? Guid.Empty;
        var cuentaClientes = Cuenta(LlavesContables.CuentaClienteId);
        var cuentaIva = Cuenta(LlavesContables.IvaPendienteId);
        var cuentaRetIsr = Cuenta(LlavesContables.RetensionIsrId);

        var ordenes = await context.Ordenes
            .Where(x => x.InquilinoId == inquilinoId && x.Aceptada)
            .OrderBy(x => x.FechaOrden).ThenBy(x => x.OrdenId)
            .Select(x => x.OrdenId)
            .ToListAsync();
        // Totals are grouped in the database per order and account, so only one row per pair
        // reaches memory; lines with no OrdenId are excluded.
        var filas = await context.PolizaconMovimiento.Select(x => x.MovimientoPoliza)
            .Where(x => x.InquilinoId == inquilinoId && x.OrdenId != null)
            .GroupBy(x => new { x.OrdenId, x.CuentasContablesId })
            .Select(x => new { x.Key.OrdenId, x.Key.CuentasContablesId, Cargo = x.Sum(v => v.Cargo), Abono = x.Sum(v => v.Abono) })
            .ToListAsync();

        // Indexes rows by order; orders that have lines but are not accepted are never visited by
        // the loop below.
        var porOrden = filas
            .GroupBy(x => x.OrdenId!.Value)
            .ToDictionary(x => x.Key, x => x.ToList());

        var resultado = new VerificadorResultadoDTO();
        foreach (var ordenId in ordenes)
        {
            porOrden.TryGetValue(ordenId, out var deOrden);
            // Net Cargo minus Abono of one account for this order, 0 when the order has no rows.
            decimal Sum(Guid cuenta) => deOrden?.Where(x => x.CuentasContablesId == cuenta).Sum(x => x.Cargo - x.Abono) ?? 0m;

            // Sums debits minus credits over all accounts of the order; balanced postings give 0,
            // e.g. 1160 debited against 1000 credited gives 160 and the order is flagged.
            var diferencia = 0m;
            if (deOrden != null)
            {
                foreach (var linea in deOrden)
                    diferencia += linea.Cargo - linea.Abono;
            }
            diferencia = Math.Round(diferencia, 2);

            var flags = new List<string>();
            // Flags in order: no lines at all, a net imbalance, a net credit on the ISR retention
            // account and a net debit on the IVA account.
            if (deOrden == null) flags.Add("ESPEJADA-SIN-POLIZA");
            if (diferencia != decimal.Zero) flags.Add("POLIZA-DESCUADRADA");
            if (Sum(cuentaRetIsr) < 0) flags.Add("RET-ISR-SE-ESFUMA");
            if (Sum(cuentaIva) > 0) flags.Add("IVA-CAUSADO-DE-MAS");

            // Ordenes counts every accepted order; when soloDiferencias is true only flagged
            // orders get a row, otherwise every order does.
            resultado.Ordenes++;
            if (flags.Count > 0) resultado.ConDiferencia++;
            else if (soloDiferencias) continue;

            var fila = new VerificadorFilaDTO
            {
                OrdenId = ordenId,
                ClientesCargo = Sum(cuentaClientes),
                Diferencia = diferencia,
                Flags = flags.Count > 0 ? string.Join(";", flags) : null,
            };
            resultado.Filas.Add(fila);
        }

        // Rows with the largest absolute difference come first; the sort is stable, so equal
        // differences keep date order.
        resultado.Filas = resultado.Filas.OrderByDescending(x => Math.Abs(x.Diferencia)).ToList();
        return resultado;
    }
}
