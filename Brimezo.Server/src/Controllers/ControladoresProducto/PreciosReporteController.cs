/*
 * Admin-only endpoints that report and repair sale prices for the caller's tenant. Both actions
 * first resolve the tenant through ObtenerInquilinoId and stop with its error result if that
 * fails. Get reads active products without tracking, freezes today's taxes at quantity 1, computes
 * the expected with-tax unit price, classifies each product through the legacy check or
 * Clasificar, then sorts and counts the results. Normalizar loads the selected products tracked,
 * rebuilds the base price and the with-tax price from the same frozen taxes, and saves them all in
 * one call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Server.Controllers.ControladoresProducto
{
    /// <summary>
    /// Every action requires a Bearer-authenticated user in the admin role.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class PreciosReporteController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> userManager;

        public PreciosReporteController(ApplicationDbContext context,
            UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            this.userManager = userManager;
        }

        [HttpGet]
        public async Task<ActionResult<PreciosInconsistentesReporteDTO>> Get()
        {
            // Every query below filters on this tenant id, so a failed lookup must return before
            // any data is read.
            var (inquilinoId, errorResult) = await ObtenerInquilinoId();
            if (errorResult != null) return errorResult;

            // The tax links and their Impuesto are loaded here so the calculator can work on them
            // in memory; no tracking is needed because the report never writes.
            var productos = await context.Productos
                .AsNoTracking()
                .Where(p => p.InquilinoId == inquilinoId && p.Activo)
                .Include(p => p.Impuestos).ThenInclude(i => i.Impuesto)
                .ToListAsync();

            // One date is taken for the whole request, so every product is judged against the same
            // set of taxes in force.
            var hoy = DateTime.Today;
            var reporte = new PreciosInconsistentesReporteDTO();

            foreach (var p in productos)
            {
                var precioSin = p.Precio_de_Venta_SinImpuesto;
                var precioCon = p.Precio_de_Venta;

                // Quantity 1 makes the result a unit price, and tieneConfig is true only when at
                // least one tax is frozen for today.
                var impuestosCongelados = CalculadoraImpuestos.CongelarDesdeProducto(
                    precioSin, 1, p.Impuestos, hoy);
                var tieneConfig = impuestosCongelados.Count > 0;
                var precioConEsperado = tieneConfig
                    ? CalculadoraImpuestos.PrecioUnitarioConImpuestos(precioSin, impuestosCongelados)
                    : (decimal?)null;

                CategoriaPrecioInconsistente? categoria;
                // Sin precio sin impuestos pero con precio con impuestos y con
                // impuestos vigentes: el precio con impuestos se uso como base.
                if (precioSin <= 0 && precioCon > 0 && tieneConfig)
                {
                    categoria = CategoriaPrecioInconsistente.E;

                    // Se recalcula con las mismas funciones que usa la normalizacion,
                    // para que el "Esperado" muestre el valor que se escribira
                    var baseFix = CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(
                        precioCon, p.Impuestos, hoy);
                    precioConEsperado = CalculadoraImpuestos.PrecioUnitarioConImpuestos(
                        baseFix,
                        CalculadoraImpuestos.CongelarDesdeProducto(baseFix, 1, p.Impuestos, hoy));
                }
                else
                {
                    categoria = Clasificar(precioSin, precioCon, tieneConfig, precioConEsperado);
                }

                // A null category means the price is consistent, so the product is left out of the
                // report.
                if (categoria is null) continue;

                reporte.Productos.Add(new ProductoPrecioInconsistenteDTO
                {
                    ProductoId = p.ProductoId,
                    Nombre = p.Nombre,
                    CodigoSKU = p.CodigoSKU,
                    Categoria = categoria.Value,
                    PrecioSin = precioSin,
                    PrecioCon = precioCon,
                    PrecioConEsperado = precioConEsperado,
                    TieneConfiguracion = tieneConfig
                });
            }

            // Sorting uses the enum's order, then the name, so products in the same category
            // appear together.
            reporte.Productos = reporte.Productos
                .OrderBy(x => x.Categoria).ThenBy(x => x.Nombre)
                .ToList();
            // Each product has exactly one category, so the six counts add up to
            // TotalInconsistentes.
            reporte.TotalInconsistentes = reporte.Productos.Count;
            reporte.ConteoA1 = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.A1);
            reporte.ConteoA2 = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.A2);
            reporte.ConteoB = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.B);
            reporte.ConteoC = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.C);
            reporte.ConteoD = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.D);
            reporte.ConteoE = reporte.Productos.Count(x => x.Categoria == CategoriaPrecioInconsistente.E);

            return reporte;
        }

        [HttpPost("normalizar")]
        public async Task<ActionResult<NormalizarPreciosResultadoDTO>> Normalizar(List<Guid> productoIds)
        {
            var (inquilinoId, errorResult) = await ObtenerInquilinoId();
            if (errorResult != null) return errorResult;

            var resultado = new NormalizarPreciosResultadoDTO();
            // A null or empty selection returns zero counts without querying or saving anything.
            if (productoIds == null || productoIds.Count == 0) return resultado;

            var idsUnicos = productoIds.Distinct().ToList();

            // Products are tracked so their changes are saved later, and unlike Get this query
            // does not filter on Activo. Ids that are unknown or belong to another tenant are
            // silently ignored and counted nowhere.
            var productos = await context.Productos
                .Where(p => p.InquilinoId == inquilinoId && idsUnicos.Contains(p.ProductoId))
                .Include(p => p.Impuestos).ThenInclude(i => i.Impuesto)
                .ToListAsync();

            var hoy = DateTime.Today;

            foreach (var p in productos)
            {
                var ct = p.Precio_de_Venta_SinImpuesto;

                // Sin precio sin impuestos pero con precio con impuestos: se
                // recupera la base sin impuestos a partir del precio con impuestos.
                if (ct <= 0 && p.Precio_de_Venta > 0)
                {
                    var baseLeak = CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(
                        p.Precio_de_Venta, p.Impuestos, hoy);
                    // The recovered base replaces the stored one only when it is positive;
                    // otherwise the skip branch below catches the product.
                    if (baseLeak > 0) ct = baseLeak;
                }

                // Both skip paths increase the same counter, so a product with no usable base is
                // not told apart from one with no taxes in force.
                if (ct <= 0)
                {
                    resultado.SaltadosSinConfiguracion++;
                    continue;
                }

                var impuestosCongelados = CalculadoraImpuestos.CongelarDesdeProducto(
                    ct, 1, p.Impuestos, hoy);

                // Sin impuestos vigentes no hay nada que recalcular; el precio
                // no cambia, se preserva.
                if (impuestosCongelados.Count == 0)
                {
                    resultado.SaltadosSinConfiguracion++;
                    continue;
                }

                // Se guarda la base sin impuestos y se recalcula el precio con impuestos.
                p.Precio_de_Venta_SinImpuesto = ct;
                // The with-tax price comes from the same frozen taxes that were computed from the
                // new base, matching how Get builds its expected value.
                p.Precio_de_Venta = CalculadoraImpuestos.PrecioUnitarioConImpuestos(
                    ct, impuestosCongelados);
                resultado.Normalizados++;
            }

            // One SaveChangesAsync call commits every modified product together, and skipped
            // products stay unchanged.
            await context.SaveChangesAsync();
            return resultado;
        }

        /// <summary>
        /// Clasifica un producto segun su precio sin impuestos, su precio con
        /// impuestos y el precio con impuestos esperado:
        ///   A1/A2: precio con == 0 y precio sin > 0 (sin o con configuracion de impuestos)
        ///   B: precio con > 0 y menor que el precio sin
        ///   C: con configuracion, el precio con difiere del esperado por mas de 0.02
        ///   D: sin configuracion, precio con mayor que el precio sin
        /// Devuelve null si el precio se considera correcto.
        /// </summary>
        private static CategoriaPrecioInconsistente? Clasificar(
            decimal precioSin, decimal precioCon, bool tieneConfig, decimal? esperado)
        {
            // For example, a base of 100 with a with-tax price of 0 is A2 when taxes apply today
            // and A1 when none do.
            if (precioCon == 0 && precioSin > 0)
                return tieneConfig
                    ? CategoriaPrecioInconsistente.A2     // A2
                    : CategoriaPrecioInconsistente.A1;     // A1

            // For example, a base of 100 with a with-tax price of 90 is B, whether or not taxes
            // are configured.
            if (precioCon > 0 && precioCon < precioSin)
                return CategoriaPrecioInconsistente.B;                 // B

            // A zero or negative base with a positive with-tax price also reaches this block.
            if (precioCon > 0 && precioCon >= precioSin)
            {
                if (tieneConfig && esperado.HasValue)
                {
                    // For example, an expected 116.00 against a stored 115.50 differs by 0.50 and
                    // gives C, while a stored 115.99 differs by 0.01 and is treated as correct.
                    if (Math.Abs(precioCon - esperado.Value) > 0.02m)
                        return CategoriaPrecioInconsistente.C;       // C
                    // delta <= 0.02 -> estado correcto, no se incluye
                    return null;
                }
                // This is reached only without tax configuration. A base of 100 with 116 gives D,
                // and equal prices fall through to null.
                if (precioCon > precioSin)
                    return CategoriaPrecioInconsistente.D;             // D
            }
            // The remaining cases are both prices zero, or a negative with-tax price, and neither
            // is reported.
            return null;
        }

        /// <summary>
        /// This returns either a tenant id with a null error, or Guid.Empty with a 401 or 400
        /// result that the caller must return.
        /// </summary>
        private async Task<(Guid inquilinoId, ActionResult? error)> ObtenerInquilinoId()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return (Guid.Empty, Unauthorized("Sesion invalida, favor de iniciar sesion de nuevo"));
            // The user is read again with Include so that its Inquilino navigation is loaded
            // before it is checked for null.
            var empresa = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            if (empresa?.Inquilino == null) return (Guid.Empty, BadRequest("Este usuario no pertenece a ninguna empresa"));
            return (empresa.Inquilino.InquilinoId, null);
        }
    }
}
