/*
 * Lists a tenant's most recent goods receipts, and checks the products named in movement lines.
 * The receipt endpoint first resolves the current tenant, then loads the newest receipts with
 * their metadata, container, warehouse and detail lines in one query. A second query fetches the
 * names of all referenced suppliers together, and each receipt is then mapped to a summary with
 * defaults for missing metadata. The helper returns the tracking mode of each product in the
 * lines, or null when any product is not found for the tenant.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using SkiaSharp;

namespace Brimezo.Server.Controllers.Inventario;
public partial class InventarioController : ControllerBase
{
    // Copia repetida: se compila GetRecepciones de InventarioController.Transacciones.cs
#if false
    [HttpGet("recepciones")]
    public async Task<ActionResult<List<RecepcionResumenDTO>>> ObtenerRecepciones([FromQuery] int top = 100)
    {
        var (inquilinoId, usuarioId, esAdmin, mensaje) =
            await ObtenerInquilinoActualAsync();

        // A non-empty message means the tenant could not be resolved: admins get 401 and everyone
        // else gets 400, and no query runs.
        if (!string.IsNullOrWhiteSpace(mensaje))
            return esAdmin
                ? Unauthorized(mensaje)
                : BadRequest(mensaje);

        // The requested count is clamped to 1..500, so top=0 loads 1 receipt and top=1000 loads
        // 500. The newest receipts come first.
        var recepciones = await context.TransaccionArticulos
            .AsNoTracking()
            .Where(x => x.InquilinoId == inquilinoId
                        && x.TipoDeOperacion == TransaccionArticulo.Recepcion)
            .Include(x => x.RecepcionMetadata)
            .Include(x => x.Contenedor)
                .ThenInclude(c => c.Almacen)
            .Include(x => x.DetalleDeTransaccionArticulos)
            .OrderByDescending(x => x.Fecha)
            .Take(Math.Clamp(top, 1, 500))
            .ToListAsync();

        // Receipts without metadata or without a supplier are skipped. The distinct ids let all
        // supplier names load in one query instead of one per receipt.
        var proveedorIds = recepciones
            .Where(x => x.RecepcionMetadata is not null &&
                        x.RecepcionMetadata.ProveedorClienteId.HasValue)
            .Select(x => x.RecepcionMetadata!.ProveedorClienteId!.Value)
            .Distinct()
            .ToList();

        var proveedoresPorId = await context.Clientes
            .AsNoTracking()
            .Where(c => proveedorIds.Contains(c.ClienteId))
            .ToDictionaryAsync(c => c.ClienteId, c => c.Nombre);

        return recepciones.Select(x =>
        {
            var m = x.RecepcionMetadata;

            // Guid.Empty marks a receipt with no supplier. It is mapped back to a null id below,
            // and a name is set only when the id was found in the lookup.
            var proveedorId = m?.ProveedorClienteId ?? Guid.Empty;

            // When metadata is missing, text fields become empty and the last update falls back to
            // the receipt date. The received quantity is the sum of the detail lines, so lines of
            // 3 and 2 give 5.
            return new RecepcionResumenDTO
            {
                TransaccionArticuloId = x.TransaccionArticuloId,
                ConsecutivoCompuesto = x.ConsecutivoCompuesto,
                Fecha = x.Fecha,
                UltimaActualizacion = m?.UltimaActualizacionEstado ?? x.Fecha,
                Estado = m?.Estado ?? "",
                EstadoGeneral = m?.EstadoGeneral ?? "",
                Contenido = m?.ContenidoRecepcion ?? "",
                NumeroFactura = m?.NumeroFactura ?? "",
                ReferenciaEntrada = m?.ReferenciaEntrada ?? "",
                NumeroControl = m?.NumeroControl ?? "",
                OrdenCompra = m?.OrdenCompra ?? "",
                BookingOCEmpresa = m?.BookingOCEmpresa,
                NumeroControlInterno = m?.NumeroControlInterno ?? "",
                Responsable = m?.Responsable ?? "",
                TelefonoResponsable = m?.TelefonoResponsable ?? "",
                ProveedorClienteId = proveedorId == Guid.Empty ? null : proveedorId,
                ProveedorNombre = proveedorId != Guid.Empty && proveedoresPorId.TryGetValue(proveedorId, out var nombreProveedor)
                    ? nombreProveedor
                    : null,
                AlmacenId = x.Contenedor.AlmacenId,
                AlmacenNombre = x.Contenedor?.Almacen?.Nombre ?? "",
                CantidadRecibida = x.DetalleDeTransaccionArticulos?.Sum(d => d.Cantidad) ?? 0
            };
        }).ToList();
    }
#endif
    /// <summary>
    /// Maps each product id in the lines to its tracking mode. Callers get null instead of a
    /// partial map.
    /// </summary>
    private async Task<Dictionary<Guid, TipoTracking>?> ObtenerTrackingProductosAsync(
        Guid inquilinoId,
        List<CrearMovimientoLineaDTO> lineas)
    {
        // Duplicates are removed so the count check below compares unique products: lines for A, A
        // and B give two ids, and two found products pass.
        var ids = lineas.Select(l => l.ProductoId).Distinct().ToList();

        // The tenant filter means another tenant's product is not returned, so the counts differ
        // and the result is null.
        var productos = await context.Productos
            .AsNoTracking()
            .Where(p => ids.Contains(p.ProductoId) && p.InquilinoId == inquilinoId)
            .Select(p => new { p.ProductoId, p.TrackingMode })
            .ToDictionaryAsync(p => p.ProductoId, p => p.TrackingMode);

        // 🔥 VALIDACIÓN CLAVE: todos los productos deben existir
        return productos.Count == ids.Count ? productos : null;
    }
}
