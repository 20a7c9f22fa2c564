using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.Inventario;
using Brimezo.Server.Services.Reportes;
using Brimezo.Server.Services.Folios;
using Microsoft.Extensions.Caching.Memory;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public partial class OrdenController : Controller
    {
        private const string FacturaOrdenPruebaComentario = "PRUEBA";
        private readonly ApplicationDbContext context;
        private readonly MongoDbContext mongo = new MongoDbContext();
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly IMapper mapper;
        private readonly IInventarioService inventario;
        private readonly IMemoryCache cache;
        private readonly IFolioService folios;
        private readonly IPolizaOrdenService polizas;
        private readonly IOrdenReportService reportes;

        public OrdenController(ApplicationDbContext context, UserManager<ApplicationUser> userManager, IMapper mapper, IInventarioService inventario, IMemoryCache cache, IFolioService folios, IPolizaOrdenService polizas, IOrdenReportService reportes)
        {
            this.context = context;
            _userManager = userManager;
            this.mapper = mapper;
            this.inventario = inventario;
            this.cache = cache;
            this.folios = folios;
            this.polizas = polizas;
            this.reportes = reportes;
        }

        private async Task SincronizarOrdenContabilidad(Guid inquilinoId, Guid ordenId)
        {
            try
            {
                await polizas.SincronizarOrdenAsync(inquilinoId, ordenId, _userManager.GetUserId(HttpContext.User));
            }
            catch (Exception ex)
            {
                HttpContext.Response.Headers["X-Contabilidad-Warning"] = HttpContextExtensions.ValorEncabezado(ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult<string>> Post(Orden orden)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if(user is null) { return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo"); }
            var userconinquilino = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            
            if(userconinquilino.Inquilino is null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }
            orden.InquilinoId = userconinquilino.Inquilino.InquilinoId;
            orden.CreadoPorId = user.Id;
            // Forzamos estado inicial antes de generar el folio / reservar.
            orden.Aceptada = false;
            orden.Cancelada = false;
            orden.FolioOrden = 0;
            orden.FechaOrden = null;
            orden.FechaAutorizacion = null;
            orden.FechaEntrega = null;
            orden.FechaEnvio = null;
            orden.FechaEntregaReal = null;
            orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoIniciada;
            orden.EstadoCompra = EstadoCompraOrden.NoIniciada;
            orden.FechaConfirmacionProveedor = null;
            orden.FechaRecepcionCompleta = null;
            orden.RowVersion = null;
            orden.ReservasInventario = new List<ReservaInventarioOrden>();
            orden.Envios = new List<EnvioOrden>();
            orden.Eventos = new List<EventoOrden>();
            orden.EventosCompra = new List<EventoCompraOrden>();
            var folio = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
            if (folio is null) { return BadRequest("No está configurado el folio de cotizaciones (Conceptos)"); }
            orden.FolioCotizacion = folio.Value;
            
            orden.ClienteId = orden.Cliente.ClienteId;
            orden.Cliente = null;
            var erroroportunidad = await ValidarOportunidadAsync(orden);
            if(erroroportunidad is not null) { return BadRequest(erroroportunidad); }
            if(orden.Direccion is not null)
            {
                orden.DireccionId = orden.Direccion.DireccionId;
                orden.Direccion = null;
            }
            if(orden.Contacto is not null)
            {
                orden.ContactoId = orden.Contacto.ContactoId; 
                orden.Contacto = null;
            }
            if (orden.Comprador is not null)
            {
                orden.CompradorId = orden.Comprador.ContactoId;
                orden.Comprador = null;
            }
            if(orden.MetododePago is not null)
            {
                orden.MetododePagoId = orden.MetododePago.MetododePagoId;
                orden.MetododePago = null;
            }
            else
            {
                return BadRequest("El metódo de pago es requerido");
            }
            await CongelarImpuestosDeLineas(orden.Carrito.Articulos);

            foreach (var item in orden.Carrito.Articulos)
            {
                item.ProductoId = item.Producto.ProductoId;
                item.Producto = null;
                context.ArticuloCarritos.Add(item);
                await context.SaveChangesAsync();
            }

            context.Add(orden);
            await context.SaveChangesAsync();
            return orden.OrdenId.ToString();
        }

        private static void CorregirPrecioConImpuestos(ArticuloCarrito articulo)
        {
            if (articulo.PrecioConImpuestos <= 0 && articulo.PrecioSinImpuestos > 0)
            {
                articulo.PrecioConImpuestos = articulo.PrecioSinImpuestos;
            }
        }

        private async Task CongelarImpuestosDeLineas(
            ICollection<ArticuloCarrito> articulos,
            HashSet<Guid>? idsExistentes = null,
            Dictionary<Guid, List<ArticuloCarritoImpuesto>>? desglosesPrevios = null)
        {
            if (articulos is null || articulos.Count == 0)
            {
                return;
            }

            var idsProductosNuevos = articulos
                .Where(a => idsExistentes is null || !idsExistentes.Contains(a.ArticuloCarritoId))
                .Select(ObtenerProductoId)
                .Distinct()
                .Where(x => x != Guid.Empty)
                .ToList();

            Dictionary<Guid, List<ImpuestoProducto>> impuestosPorProducto;
            if (idsProductosNuevos.Count == 0)
            {
                impuestosPorProducto = new Dictionary<Guid, List<ImpuestoProducto>>();
            }
            else
            {
                var lista = await context.ImpuestoProducto.AsNoTracking()
                    .Include(x => x.Impuesto)
                    .Where(x => idsProductosNuevos.Contains(x.ProductoId))
                    .ToListAsync();
                impuestosPorProducto = lista.GroupBy(x => x.ProductoId)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }

            foreach (var articulo in articulos)
            {
                var esExistente = idsExistentes is not null && idsExistentes.Contains(articulo.ArticuloCarritoId);

                List<ArticuloCarritoImpuesto>? desglose = null;

                if (esExistente)
                {
                    if (desglosesPrevios is not null
                        && desglosesPrevios.TryGetValue(articulo.ArticuloCarritoId, out var previos)
                        && previos.Count > 0)
                    {
                        desglose = CalculadoraImpuestos.ClonarParaLinea(previos, articulo.ArticuloCarritoId);
                    }
                }
                else
                {
                    if (impuestosPorProducto.TryGetValue(ObtenerProductoId(articulo), out var impuestosProducto))
                    {
                        desglose = CalculadoraImpuestos.CongelarDesdeProducto(
                            articulo.PrecioSinImpuestos,
                            articulo.Cantidad,
                            impuestosProducto);

                        if (desglose.Count == 0)
                        {
                            desglose = null;
                        }
                        else if (desglose is not null)
                        {
                            foreach (var d in desglose)
                            {
                                d.ArticuloCarritoId = articulo.ArticuloCarritoId;
                            }
                        }
                    }
                }

                if (desglose is not null)
                {
                    CalculadoraImpuestos.RecalcularDesglose(articulo.PrecioSinImpuestos, articulo.Cantidad, desglose);
                    articulo.ListaImpuestos = desglose;
                    articulo.ImporteImpuestos = CalculadoraImpuestos.ImporteNetoLinea(
                        articulo.PrecioSinImpuestos,
                        articulo.Cantidad,
                        desglose);
                    articulo.PrecioConImpuestos = CalculadoraImpuestos.PrecioUnitarioConImpuestos(
                        articulo.PrecioSinImpuestos,
                        desglose);
                }
                else
                {
                    articulo.ListaImpuestos = null;
                    articulo.ImporteImpuestos = null;
                    CorregirPrecioConImpuestos(articulo);
                }
            }
        }

        private async Task<string?> ValidarOportunidadAsync(Orden orden)
        {
            if (orden.OportunidadId is null)
            {
                return null;
            }

            var oportunidad = await context.Oportunidades.AsNoTracking()
                .FirstOrDefaultAsync(x => x.OportunidadId == orden.OportunidadId && x.InquilinoId == orden.InquilinoId);
            if (oportunidad is null)
            {
                return "La oportunidad ligada a la cotización no es válida";
            }

            if (oportunidad.ClienteId != orden.ClienteId)
            {
                return "La oportunidad ligada pertenece a otro cliente; quita la liga o usa el cliente de la oportunidad";
            }

            return null;
        }

        [HttpGet("Folio/{id}")]
        public async Task<ActionResult<int>> GetFolio(Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null) { return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo"); }
            var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
            if (usercontodo?.Inquilino is null) { return NotFound(); }
            var inquilinoId = usercontodo.Inquilino.InquilinoId;
            var orden = await context.Ordenes.Where(x => x.OrdenId == id && x.InquilinoId == inquilinoId).FirstOrDefaultAsync();
            if (orden is null) { return NotFound(); }
            return orden.FolioCotizacion;
        }

        [HttpGet]
        public async Task<ActionResult<List<Orden>>> Get([FromQuery] PaginacionDTO paginacion)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            var usercontodo = await context.Users.Where(x => x.Id == user!.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();

            var queryable = context.Ordenes.Include(x => x.Cliente).Include(x => x.Carrito).ThenInclude(x => x.Articulos).ThenInclude(x => x.Producto)
                .Include(x => x.ListaDePagos).Include(x => x.MetododePago).Where(x => x.InquilinoId == usercontodo!.Inquilino!.InquilinoId).AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            var ordenes = await queryable.OrderByDescending(x => x.FolioCotizacion).Paginar(paginacion).ToListAsync();
            await PopularFoliosFacturasAsync(ordenes);
            return ordenes;
        }

        // Copia repetida: se compila PopularFoliosFacturasAsync de OrdenController.FoliosFacturas.cs
#if false
        private async Task CargarFoliosFacturas(List<Orden> ordenes)
        {
            var coleccion = mongo.GetFacturas();
            foreach (var orden in ordenes)
            {
                var timbrada = (await coleccion.FindAsync(x => x.OrdenId == orden.OrdenId && x.Status == "TimbradoCorrecto")).ToList();
                var cancelada = (await coleccion.FindAsync(x => x.OrdenId == orden.OrdenId && x.Status == "TimbradoCancelado")).ToList();
                var prueba = (await coleccion.FindAsync(x => x.OrdenId == orden.OrdenId && x.Status == FacturaOrdenPruebaComentario)).ToList();
                orden.FoliosFacturas = timbrada.Select(x => $"{x.Serie}{x.Folio}").OrderBy(x => x).ToList();
                orden.FoliosFacturasCanceladas = cancelada.Select(x => $"{x.Serie}{x.Folio}").OrderBy(x => x).ToList();
                orden.FoliosFacturasPrueba = prueba.Select(x => $"{x.Serie}{x.Folio}").OrderBy(x => x).ToList();
            }
        }
#endif
    }
}
