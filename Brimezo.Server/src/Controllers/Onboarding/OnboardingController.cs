/*
 * Builds an admin-only setup checklist for the caller's company, recomputed on every request from
 * live database counts. GetStatus resolves the signed-in user and then loads that user's company.
 * It runs a fixed series of independent queries and maps each result to a Done, InProgress or
 * Pending state with a detail text and a link, building every entry through NewItem. The items are
 * appended in a fixed order, and totals are tallied at the end. Nothing is written or cached, and
 * no state is shared between requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Server.Controllers.Onboarding
{
    /// <summary>
    /// Checklist de arranque para administradores nuevos.
    /// Calcula en cada llamada qué tan completa está la configuración
    /// leyendo los datos reales (no hay una tabla que se actualice sola).
    /// 
    /// Pensado para pequeñas empresas donde el mismo dueño hace de todo:
    /// los items están ordenados en el orden sugerido de setup y cada
    /// uno linkea a la pantalla exacta donde se configura.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(Roles = "admin", AuthenticationSchemes = "Bearer")]
    public class OnboardingController : ControllerBase
    {
        /// <summary>
        /// Every check reads through this context; the controller never writes to it.
        /// </summary>
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Used only to turn the request's claims into a user record.
        /// </summary>
        private readonly UserManager<ApplicationUser> _userManager;

        public OnboardingController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        /// <summary>
        /// Devuelve el estado actual del onboarding para el tenant del usuario.
        /// Se recalcula en cada llamada — no requiere cache ni updates manuales.
        /// </summary>
        [HttpGet("status")]
        public async Task<ActionResult<OnboardingStatusDTO>> GetStatus()
        {
            // GetUserAsync returns null when the token carries no usable user id or that user no
            // longer exists, which yields 401.
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            // The user is queried again with Include so that the Inquilino navigation is loaded;
            // the company id comes from that navigation.
            var usercontodo = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();

            // The null-conditional covers both a missing row and a user with no company; the
            // session itself is valid here, so this returns 400 rather than 401.
            if (usercontodo?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa");

            // This id scopes every company-owned query below; the bank, payment-form and currency
            // counts are not filtered by it.
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            // The order of the Add calls is the order the client receives.
            var items = new List<OnboardingItemDTO>();

            // ──────────────────────────────────────────────
            // 1. DATOS BASE — clientes, proveedores, productos
            // ──────────────────────────────────────────────
            var clientesCount = await context.Clientes.CountAsync(c => c.InquilinoId == inquilinoId && c.ClienteProveedor == ClienteProveedor.Cliente);
            // Customers and suppliers share the Clientes table: ClienteProveedor 0 counts as a
            // customer here. With 3 such rows the step is Done with "3 cliente(s)"; with none it
            // stays Pending.
            items.Add(NewItem("base.cliente", "Datos base", "Al menos un cliente",
                "Necesario para crear cotizaciones y órdenes.",
                "fas fa-users",
                clientesCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                clientesCount > 0 ? $"{clientesCount} cliente(s)" : "Sin clientes registrados",
                "/indice-clientes/true", "Ir a clientes", critical: true));

            // The same table filtered on ClienteProveedor 1; rows with any other value count
            // toward neither step.
            var proveedoresCount = await context.Clientes.CountAsync(c => c.InquilinoId == inquilinoId && c.ClienteProveedor == ClienteProveedor.Proveedor);
            items.Add(NewItem("base.proveedor", "Datos base", "Al menos un proveedor",
                "Necesario para recibir mercancía con factura.",
                "fas fa-truck",
                proveedoresCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                proveedoresCount > 0 ? $"{proveedoresCount} proveedor(es)" : "Sin proveedores registrados",
                "/indice-clientes/false", "Ir a proveedores"));

            // Services and physical goods both count here, unlike the default-container step
            // further down, which skips services.
            var productosCount = await context.Productos.CountAsync(p => p.InquilinoId == inquilinoId);
            items.Add(NewItem("base.producto", "Datos base", "Al menos un producto",
                "Sin productos no se pueden levantar órdenes ni recepciones.",
                "fas fa-archive",
                productosCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                productosCount > 0 ? $"{productosCount} producto(s)" : "Sin productos registrados",
                "/lista-producto", "Ir a productos", critical: true));

            // ──────────────────────────────────────────────
            // 2. FISCAL — conceptos de configuración críticos para CFDI / folios
            // ──────────────────────────────────────────────
            var conceptosInquilino = await context.Conceptos.AsNoTracking()
                .Where(c => c.InquilinoId == inquilinoId)
                .Select(c => new { c.Tipo, c.Valor })
                .ToListAsync();

            // Local function over the concept list loaded once above, so each fiscal check costs
            // no extra query. A concept counts only if its Valor has non-whitespace text, so a
            // blank RFC_EMISOR row still leaves the step Pending.
            bool Tiene(TipoDeConcepto tipo) => conceptosInquilino.Any(c => c.Tipo == tipo && !string.IsNullOrWhiteSpace(c.Valor));

            // The detail is null, so the client shows only the state for this step.
            items.Add(NewItem("fiscal.rfc", "Fiscal / SAT", "RFC del emisor",
                "Sin RFC no se puede emitir CFDI ni filtrar facturas recibidas.",
                "fas fa-id-card",
                Tiene(TipoDeConcepto.RFC_EMISOR) ? OnboardingState.Done : OnboardingState.Pending,
                null, "/indice-concepto/RFC_EMISOR", "Configurar RFC", critical: true));

            items.Add(NewItem("fiscal.regimen", "Fiscal / SAT", "Régimen fiscal del emisor",
                "Se incluye en cada CFDI emitido.",
                "fas fa-balance-scale",
                Tiene(TipoDeConcepto.REGIMEN_EMISOR) ? OnboardingState.Done : OnboardingState.Pending,
                null, "/indice-concepto/REGIMEN_EMISOR", "Configurar régimen", critical: true));

            // All three folio types must be present for Done.
            var foliosCompletos = Tiene(TipoDeConcepto.FolioOrdenes)
                                  && Tiene(TipoDeConcepto.FolioCotizaciones)
                                  && Tiene(TipoDeConcepto.FolioPagos);
            // Any one present is enough for InProgress. For example, if FolioOrdenes and
            // FolioPagos are set and FolioCotizaciones is blank, the step is InProgress with
            // "Faltan uno o más folios".
            var foliosParciales = Tiene(TipoDeConcepto.FolioOrdenes)
                                  || Tiene(TipoDeConcepto.FolioCotizaciones)
                                  || Tiene(TipoDeConcepto.FolioPagos);
            // The link always opens the FolioOrdenes screen, whichever folio is missing; the
            // detail is null only when all three are set.
            items.Add(NewItem("fiscal.folios", "Fiscal / SAT", "Folios de documentos",
                "Folios consecutivos para órdenes, cotizaciones y pagos.",
                "fas fa-list-ol",
                foliosCompletos ? OnboardingState.Done : (foliosParciales ? OnboardingState.Partial : OnboardingState.Pending),
                foliosCompletos ? null : "Faltan uno o más folios",
                "/indice-concepto/FolioOrdenes", "Configurar folios", critical: true));

            // This counts rows rather than distinct values, so two rows with the same use are
            // counted twice.
            var usosCfdiCount = conceptosInquilino.Count(c => c.Tipo == TipoDeConcepto.UsoCFDI && !string.IsNullOrWhiteSpace(c.Valor));
            items.Add(NewItem("fiscal.usocfdi", "Fiscal / SAT", "Usos de CFDI",
                "Catálogo de usos que se le ofrece al cliente al facturar.",
                "fas fa-file-signature",
                usosCfdiCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                usosCfdiCount > 0 ? $"{usosCfdiCount} usos configurados" : "Sin usos de CFDI",
                "/indice-concepto/UsoCFDI", "Configurar usos"));

            // ──────────────────────────────────────────────
            // 3. PAGOS Y CUENTAS
            // ──────────────────────────────────────────────
            var bancosCount = await context.Bancos.CountAsync();
            // The bank count is not filtered by company, so any bank row in the table marks this
            // step Done for every company.
            items.Add(NewItem("catalogos.bancos", "Catálogos y pagos", "Bancos",
                "Necesarios para asociar cuentas bancarias.",
                "fas fa-university",
                bancosCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                bancosCount > 0 ? $"{bancosCount} banco(s)" : "Sin bancos registrados",
                "/indice-bancos", "Ir a bancos"));

            // The link depends on the count: with accounts it opens the list, and without them it
            // opens the creation screen with a "Crear cuenta" label.
            var cuentasCount = await context.CuentasBancarias.CountAsync(x => x.InquilinoId == inquilinoId);
            items.Add(NewItem("catalogos.cuentas", "Catálogos y pagos", "Cuentas bancarias",
                "Sin cuentas no se pueden registrar pagos ni depósitos.",
                "fas fa-money-check",
                cuentasCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                cuentasCount > 0 ? $"{cuentasCount} cuenta(s)" : "Sin cuentas registradas",
                cuentasCount > 0 ? "/indice-cuentasbancarias" : "/cuentas-bancarias", cuentasCount > 0 ? "Ver cuentas" : "Crear cuenta",
                critical: true));

            // A global catalogue counted without a company filter. No link or label is given,
            // because an empty result is resolved by seeding the catalogue rather than on a
            // screen.
            var formasPagoCount = await context.FormasdePago.CountAsync();
            items.Add(NewItem("catalogos.formapago", "Catálogos y pagos", "Formas de pago SAT",
                "Catálogo c_FormaPago del SAT (efectivo, transferencia, etc.). Se siembra automáticamente.",
                "fas fa-credit-card",
                formasPagoCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                formasPagoCount > 0 ? $"{formasPagoCount} formas" : "Catálogo vacío — falta correr la migración SAT",
                null, null));

            // Same pattern as the payment forms: a global currency catalogue with no link.
            var monedasCount = await context.Moneda.CountAsync();
            items.Add(NewItem("catalogos.moneda", "Catálogos y pagos", "Monedas SAT",
                "Catálogo c_Moneda del SAT. Se siembra automáticamente.",
                "fas fa-dollar-sign",
                monedasCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                monedasCount > 0 ? $"{monedasCount} monedas" : "Catálogo vacío — falta correr la migración SAT",
                null, null));

            // ──────────────────────────────────────────────
            // 4. INVENTARIO — almacén y contenedor que NO se pueden crear en blanco
            // ──────────────────────────────────────────────
            var almacenes = await context.Almacenes
                .Where(a => a.InquilinoId == inquilinoId)
                .Select(a => new { a.AlmacenId, a.IncluirEnExistencias })
                .ToListAsync();
            // Only warehouses flagged IncluirEnExistencias move this step to Done.
            var almacenesIncluidos = almacenes.Count(a => a.IncluirEnExistencias);
            OnboardingState almacenState;
            string almacenDetail;
            // There are three outcomes: no warehouses gives Pending; for example, 2 warehouses
            // with none flagged gives InProgress with "2 almacén(es), pero ninguno marcado para
            // existencias"; any flagged warehouse gives Done.
            if (almacenes.Count == 0)
            {
                almacenState = OnboardingState.Pending;
                almacenDetail = "Sin almacenes registrados";
            }
            else if (almacenesIncluidos == 0)
            {
                almacenState = OnboardingState.Partial;
                almacenDetail = $"{almacenes.Count} almacén(es), pero ninguno marcado para existencias";
            }
            else
            {
                almacenState = OnboardingState.Done;
                almacenDetail = $"{almacenesIncluidos} almacén(es) activos";
            }
            items.Add(NewItem("inv.almacen", "Inventario", "Al menos un almacén activo",
                "Marca el almacén con \"Incluir en existencias\" para que su stock cuente.",
                "fas fa-warehouse",
                almacenState, almacenDetail, "/indice-almacenes", "Ir a almacenes"));

            // Containers are counted across all of the company's warehouses, flagged or not.
            var almacenIds = almacenes.Select(a => a.AlmacenId).ToList();
            // When the company has no warehouses, the query is skipped and the count is 0, so the
            // step is Pending.
            int contenedoresCount = almacenIds.Count > 0
                ? await context.Contenedores.CountAsync(c => almacenIds.Contains(c.AlmacenId))
                : 0;
            items.Add(NewItem("inv.contenedor", "Inventario", "Al menos un contenedor",
                "Cada almacén necesita contenedores donde caen las existencias.",
                "fas fa-boxes",
                contenedoresCount > 0 ? OnboardingState.Done : OnboardingState.Pending,
                contenedoresCount > 0 ? $"{contenedoresCount} contenedor(es)" : "Sin contenedores",
                "/indice-almacenes", "Crear contenedores"));

            // ──────────────────────────────────────────────
            // 5. INVENTARIO — productos sin contenedor por defecto activan
            //    el prompt de contenedor en cada venta (poco práctico).
            // ──────────────────────────────────────────────
            var productosFisicos = await context.Productos
                .Where(p => p.InquilinoId == inquilinoId && !p.Es_Servicio)
                .Select(p => new { p.ContenedorDefaultId })
                .ToListAsync();
            // Services are excluded by the Es_Servicio filter, and a product counts as configured
            // when ContenedorDefaultId holds any value.
            var productosConContenedor = productosFisicos.Count(p => p.ContenedorDefaultId.HasValue);
            OnboardingState defState;
            string defDetail;
            // With no physical products there is nothing to fix, so the step is Done; a company
            // with no products at all therefore shows this step Done while base.producto is
            // Pending.
            if (productosFisicos.Count == 0)
            {
                defState = OnboardingState.Done;
                defDetail = "No hay productos físicos que requieran contenedor";
            }
            else if (productosConContenedor == 0)
            {
                // Every physical product lacks a default container.
                defState = OnboardingState.Pending;
                defDetail = $"0 de {productosFisicos.Count} productos con contenedor por defecto";
            }
            else if (productosConContenedor < productosFisicos.Count)
            {
                // Partial coverage: for example, 4 of 10 physical products with a container gives
                // InProgress with "4 de 10 productos con contenedor por defecto".
                defState = OnboardingState.Partial;
                defDetail = $"{productosConContenedor} de {productosFisicos.Count} productos con contenedor por defecto";
            }
            else
            {
                defState = OnboardingState.Done;
                defDetail = $"{productosConContenedor} producto(s) listos";
            }
            items.Add(NewItem("inv.producto-contenedor", "Inventario", "Contenedor por defecto en productos",
                "Cada producto físico debería tener un contenedor donde caer al venderse.",
                "fas fa-cubes",
                defState, defDetail, "/lista-producto", "Revisar productos"));

            // ──────────────────────────────────────────────
            // STATUS TOTAL
            // ──────────────────────────────────────────────
            var done = items.Count(i => i.State == OnboardingState.Done);
            // Pending counts every item that is not Done, including InProgress ones, so done plus
            // pending always equals TotalItems; the Critical flag does not affect either total.
            var pending = items.Count(i => i.State != OnboardingState.Done);

            return new OnboardingStatusDTO
            {
                TotalItems = items.Count,
                DoneItems = done,
                PendingItems = pending,
                Items = items,
            };
        }

        /// <summary>
        /// A positional mapping onto the DTO, so callers must pass arguments in exactly this order.
        /// Critical defaults to false, and detail may be null when a step shows only its state.
        /// </summary>
        private static OnboardingItemDTO NewItem(string id, string category, string title, string description,
            string icon, OnboardingState state, string? detail, string ctaLink, string ctaLabel, bool critical = false)
        {
            return new OnboardingItemDTO
            {
                Id = id,
                Category = category,
                Title = title,
                Description = description,
                Icon = icon,
                State = state,
                Detail = detail,
                CtaLink = ctaLink,
                CtaLabel = ctaLabel,
                Critical = critical,
            };
        }
    }
}
