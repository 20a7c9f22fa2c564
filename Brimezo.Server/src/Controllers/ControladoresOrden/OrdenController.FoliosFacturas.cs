/*
 * Serves a GET returning a customer's unpaid, uncancelled orders with their client, payments with
 * details and cart items, and writes back invoice ids it fills in from FacturaOrden. A private
 * helper joins FacturaOrden links and each order's own FacturaId to CFDI metadata and stores the
 * distinct folios in FoliosFacturas. Both use the partial class's context field.
 */
using AutoMapper.Configuration.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Brimezo.Server;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.CFDI;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Brimezo.Shared;
using Microsoft.IdentityModel.Tokens;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {
		// Copia repetida de la ruta GET api/Orden/{id}: se compila Get de OrdenController.Consulta.cs
#if false
		[HttpGet("{ClienteId}")]
		public async Task<ActionResult<List<Orden>>> ObtenerOrdenesPorCarrito(Guid ClienteId)
		{
			// Only the client and cancellation filters run in the database; paid orders are loaded
			// and dropped in memory below.
			var ordenescarrito = await context.Ordenes
				.Include(x => x.Cliente)
				.Include(x => x.ListaDePagos)
				.ThenInclude(x => x.Pago)
				.ThenInclude(x=>x.DetalledePagos)
				.Include(x => x.Carrito)
				.ThenInclude(x => x.Articulos)
				.Where(x => x.ClienteId == ClienteId)
				.Where(x => x.Cancelada == false)
				.ToListAsync();

			if (ordenescarrito == null)
			{
				return NotFound();
			}

			// QUITO LAS ORDENES PAGADAS

			ordenescarrito = ordenescarrito.Where(x => x.OrdenPagada == false).ToList();
			foreach (var orden in ordenescarrito)
			{
				// SI NO VIENE EL ID DE LA FACTURA SE LO ASIGNAMOS CON LA TABLA PIVOTE
				if (orden.FacturaId == null)
				{
					// Runs one query per order lacking FacturaId and takes the first matching row
					// if several exist.
					var facturaorden = await context.FacturaOrden.Where(x => x.OrdenId == orden.OrdenId).FirstOrDefaultAsync();
					orden.FacturaId = facturaorden?.FacturaId;
				}
			}
			// The orders are tracked, so this persists every FacturaId assigned above.
			context.SaveChanges();

			return ordenescarrito;
		}
#endif

		private async Task PopularFoliosFacturasAsync(List<Orden> ordenes)
		{
			if (ordenes.Count == 0)
				return;

			var ordenIds = ordenes.Select(o => o.OrdenId).ToList();

			// Null comments are kept explicitly; only rows whose comment equals
			// FacturaOrdenPruebaComentario are excluded.
			var relaciones = await context.FacturaOrden
				.AsNoTracking()
				.Where(f => ordenIds.Contains(f.OrdenId) &&
							(f.Comentarios == null || f.Comentarios != FacturaOrdenPruebaComentario))
				.Select(f => new { f.OrdenId, f.FacturaId })
				.ToListAsync();

			// The set removes duplicate pairs, so a link that is also the order's own FacturaId is
			// counted once.
			var relacionesSet = relaciones
				.Select(x => (x.OrdenId, x.FacturaId))
				.ToHashSet();

			foreach (var o in ordenes)
			{
				if (o.FacturaId.HasValue && o.FacturaId.Value != Guid.Empty)
				{
					relacionesSet.Add((o.OrdenId, o.FacturaId.Value));
				}
			}

			if (relacionesSet.Count == 0)
				return;

			var uuids = relacionesSet.Select(x => x.FacturaId).Distinct().ToList();

			var metadata = await context.CFDImetadata
				.AsNoTracking()
				.Where(m => uuids.Contains(m.ComprobanteId))
				.ToDictionaryAsync(m => m.ComprobanteId);

			foreach (var orden in ordenes)
			{
				var folios = new List<string>();

				foreach (var relacion in relacionesSet.Where(x => x.OrdenId == orden.OrdenId))
				{
					// Without metadata, the stored FacturaFolio is used only when this link is the
					// order's own invoice.
					if (!metadata.TryGetValue(relacion.FacturaId, out var factura))
					{
						if (orden.FacturaId == relacion.FacturaId &&
							!string.IsNullOrWhiteSpace(orden.FacturaFolio))
						{
							folios.Add(orden.FacturaFolio);
						}

						continue;
					}

					if (factura.Cancelada ||
						string.IsNullOrWhiteSpace(factura.TipoDeComprobante) ||
						factura.TipoDeComprobante != "I")
					{
						continue;
					}

					// Serie "A" with Folio "15" gives "A-15"; a blank Serie gives "15".
					var folio = string.IsNullOrWhiteSpace(factura.Serie)
						? factura.Folio
						: $"{factura.Serie}-{factura.Folio}";

					if (string.IsNullOrWhiteSpace(folio) &&
						orden.FacturaId == relacion.FacturaId)
					{
						folio = orden.FacturaFolio;
					}

					if (!string.IsNullOrWhiteSpace(folio))
					{
						folios.Add(folio);
					}
				}

				// When nothing qualifies, FoliosFacturas keeps its previous value.
				if (folios.Count > 0)
				{
					orden.FoliosFacturas = folios.Distinct().ToList();
				}
			}
		}
	}
}
