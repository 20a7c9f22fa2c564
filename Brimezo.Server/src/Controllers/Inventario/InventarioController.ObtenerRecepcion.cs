/*
 * Reads one transaction with its metadata, storage location, warehouse and detail lines, and
 * flattens it into a detail DTO. The tenant is resolved first, so every later query is limited to
 * that tenant's transactions. The supplier name is fetched in a second query only when a supplier
 * id is present.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Controllers;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Microsoft.Extensions.Caching.Memory;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace Brimezo.Server.Controllers.Inventario
{
    public partial class InventarioController : ControllerBase
    {
        [HttpGet("recepcion/{id:guid}")]
        public async Task<ActionResult<RecepcionDetalleDTO>> ObtenerRecepcion(Guid id)
        {
            var (inquilinoGuidGet, inquilinoIdGet, esAdminGet, errorGet) = await ObtenerInquilinoActualAsync();
            // A non-empty error from tenant resolution stops the request. It returns Unauthorized
            // when the admin flag is set, and BadRequest otherwise.
            if (!string.IsNullOrWhiteSpace(errorGet)) return esAdminGet ? Unauthorized(errorGet) : BadRequest(errorGet);

            // The id, the tenant and operation type RecepcionPorFactura must all match, so a
            // transaction from another tenant or of another type gives not-found. The detail lines
            // are included twice so that each can load its product and its lot or serial. The
            // query is read-only and untracked.
            var recepcion = await context.TransaccionArticulos
                .AsNoTracking()
                .Where(x => x.TransaccionArticulosId == id && x.InquilinoId == inquilinoGuidGet && x.TipoDeOperacion == TipoDeOperacion.RecepcionPorFactura)
                .Include(x => x.RecepcionMetadata)
                .Include(x => x.Contenedor)
                    .ThenInclude(c => c.Almacen)
                .Include(x => x.DetalleDeTransaccionArticulos)
                    .ThenInclude(d => d.Producto)
                .Include(x => x.DetalleDeTransaccionArticulos)
                    .ThenInclude(d => d.LoteSerial)
                .FirstOrDefaultAsync();

            if (recepcion is null) return NotFound();

            string? proveedorNombre = null;
            // The supplier query runs only when metadata exists and its supplier id is non-null.
            // When no client row matches, the name stays null.
            if (recepcion.RecepcionMetadata?.ProveedorClienteId is Guid idProveedor)
            {
                proveedorNombre = await context.Clientes
                    .AsNoTracking()
                    .Where(c => c.ClienteId == idProveedor)
                    .Select(c => c.Nombre)
                    .FirstOrDefaultAsync();
            }

            // Missing metadata leaves the invoice fields null, except FacturaTotal, which becomes
            // 0. A null line collection maps to an empty list.
            var dto = new RecepcionDetalleDTO
            {
                TransaccionArticulosId = recepcion.TransaccionArticulosId,
                Folio = recepcion.Folio,
                Fecha = recepcion.Fecha,
                ProveedorClienteId = recepcion.RecepcionMetadata?.ProveedorClienteId,
                ProveedorNombre = proveedorNombre,
                FacturaFolio = recepcion.RecepcionMetadata?.FacturaFolio,
                FacturaFecha = recepcion.RecepcionMetadata?.FacturaFecha,
                FacturaTotal = recepcion.RecepcionMetadata?.FacturaTotal ?? 0,
                FacturaIdXml = recepcion.RecepcionMetadata?.FacturaIdXml,
                ContenedorId = recepcion.ContenedorId,
                ContenedorNombre = recepcion.Contenedor?.Nombre,
                AlmacenNombre = recepcion.Contenedor?.Almacen?.Nombre,
                Comentarios = recepcion.Comentarios,
                Cancelada = recepcion.Cancelada,
                Lineas = (recepcion.DetalleDeTransaccionArticulos ?? new())
                    .Select(d => new RecepcionLineaDetalleDTO
                    {
                        DetalleId = d.DetalleDeTransaccionArticulosId,
                        ProductoId = d.ProductoId,
                        ProductoNombre = d.Producto?.Nombre,
                        Cantidad = d.Cantidad,
                        CostoUnitario = d.CostoUnitario,
                        LoteSerialId = d.LoteSerialId,
                        LoteSerialCodigo = d.LoteSerial?.Codigo
                    })
                    .ToList()
            };

            return Ok(dto);
        }
    }
}
