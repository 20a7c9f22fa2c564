/*
 * Serves an admin-only GET endpoint that returns a pipeline summary of sales orders for the
 * caller's company. The action finds the signed-in user through Identity and loads that user's
 * Inquilino. It then runs one projected EF Core query over Ordenes, filtered by tenant, acceptance
 * and client type, and keeps the 300 most recent. Totals, payments, invoicing and the latest
 * shipment are computed inside the projection, so they run as SQL instead of loading entities, and
 * nothing is tracked or written.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    /// <summary>
    /// Only requests with a JWT bearer token for a user in the "admin" role reach the action.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme, Roles = "admin")]
    public class Ordenes2Controller : Controller
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public Ordenes2Controller(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        #region Get

        [HttpGet("pipeline")]
        public async Task<ActionResult<List<OrdenPipelineDTO>>> GetPipeline()
        {
            // GetUserAsync resolves the user from the token's id claim and yields null if the
            // claim is missing or the user no longer exists; that case becomes a 400.
            var user = await _userManager.GetUserAsync(HttpContext.User);

            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            // Obtenemos el InquilinoId del usuario actual
            var userWithInquilino = context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefault();

            // Every order below is scoped by the user's InquilinoId, so a user without a company
            // gets a 400 instead of results.
            if (userWithInquilino.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var inquilinoId = userWithInquilino.Inquilino.InquilinoId;

            // Sorting falls back from FechaOrden to FechaCotizacion to FechaCreacion, and Take
            // runs after sorting, so the newest 300 are kept. Each cart line adds
            // PrecioSinImpuestos×Cantidad plus ImporteImpuestos, or
            // (PrecioConImpuestos−PrecioSinImpuestos)×Cantidad when that is null: 100, 116 and
            // quantity 2 give 200+32=232. The decimal? cast lets an empty cart sum to null, which
            // ?? turns into 0. An order counts as invoiced if FacturaId is set or a FacturaOrden
            // row links it. Carrier and tracking number come from the newest Envios row and are
            // null when there is none.
            var ordenes = await context.Ordenes
                .AsNoTracking()

                // FILTROS: Solo Ventas Activas
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x => x.Aceptada == true)
                .Where(x => x.Cliente.ClienteProveedor == ClienteProveedor.Cliente) // Venta
                .OrderByDescending(x => x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion)
                .Take(300) // Limitamos a los últimos 300 por velocidad

                .Select(x => new OrdenPipelineDTO
                {
                    OrdenId = x.OrdenId,
                    FolioOrden = x.FolioOrden,
                    FolioCotizacion = x.FolioCotizacion,

                    // --- INFORMACIÓN DEL CLIENTE ---
                    ClienteNombre = x.Cliente != null ? x.Cliente.Nombre : null,
                    ClienteEmail = x.Cliente != null ? x.Cliente.Email : null,
                    ModalidadFacturacion = x.Cliente.ModalidadFacturacion,
                    FechaOrden = x.FechaOrden,
                    // ---------------------------------------

                    Total = x.Carrito.Articulos.Sum(a => (decimal?)((a.PrecioSinImpuestos * a.Cantidad) + (a.ImporteImpuestos ?? ((a.PrecioConImpuestos - a.PrecioSinImpuestos) * a.Cantidad)))) ?? 0,

                    Pagado = x.ListaDePagos.Where(d => d.OrdenId == x.OrdenId).Sum(d => (decimal?)d.ImportePagado) ?? 0,

                    Cancelada = x.Cancelada,
                    Conciliada = x.Conciliada,
                    Facturada = x.FacturaId != null || context.FacturaOrden.Any(f => f.OrdenId == x.OrdenId),
                    FacturaFolio = x.FacturaFolio,

                    DiasHabilesdeEntrega = x.DiasHabilesdeEntrega,
                    CantidadArticulos = x.Carrito.Articulos.Count(),
                    EstadoCumplimiento = x.EstadoCumplimiento,
                    FechaEntregaPrometida = x.FechaEntrega,
                    FechaEnvio = x.FechaEnvio,
                    FechaEntregaReal = x.FechaEntregaReal,

                    Transportista = x.Envios.OrderByDescending(e => e.FechaCreacion).Select(e => e.Transportista).FirstOrDefault(),

                    NumeroGuia = x.Envios.OrderByDescending(e => e.FechaCreacion).Select(e => e.NumeroGuia).FirstOrDefault(),
                })
                .ToListAsync();

            // The list converts implicitly to a 200 OK result, and it is empty when no orders
            // match.
            return ordenes;
        }
        #endregion
    }
}
