/*
 * Serves the admin product endpoints for a store shared by several companies. Each action finds
 * the caller's InquilinoId from the Identity user, or from a fixed Guid in a few anonymous reads,
 * and filters Productos by it. Create and update share one pipeline. ObtenerConceptosListaPrecios
 * checks the incoming price-list rows against the tenant's Concepto records,
 * NormalizarPreciosDeVenta fills in whichever of the with-tax and without-tax prices is missing
 * using the taxes in force today, and PrepararPrecioProducto turns each row into a new
 * PrecioProducto linked to the product. The reports group accepted, uncancelled orders into
 * monthly sales per customer, and rebuild a price history from the JSON in the audit records.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using AutoMapper;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Brimezo.Server.Helpers;
using Brimezo.Shared.Impuestos;
using System.Linq;

namespace Brimezo.Server.Controllers.ControladoresProducto
{
    /// <summary>
    /// Every action needs a Bearer token and the admin role, except the three reads marked
    /// AllowAnonymous: Get by id, the home Get and filtrar.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]

    public class ProductoController : ControllerBase
    {
        /// <summary>
        /// One EF Core context per request. Post and Put depend on its change tracking carrying the
        /// same entity instances across their saves.
        /// </summary>
        private readonly ApplicationDbContext context;
        private readonly IMapper mapper;
        private readonly UserManager<ApplicationUser> userManager;    

        public ProductoController(ApplicationDbContext context, IMapper mapper, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            this.mapper = mapper;
            this.userManager = userManager;
        }

        /// <summary>
        /// Endpoint principal formulario de productos.
        /// </summary>
        [HttpGet("lite")]
        public async Task<ActionResult<List<ProductoLiteDTO>>> GetLite([FromQuery] bool? soloAlmacenables = null)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            // The user is read again with Include so that the Inquilino navigation is there to
            // supply the tenant id.
            var returnedUser = await context.Users.Include(x => x.Inquilino)
                                                  .Where(x => x.Id == user.Id)
                                                  .FirstOrDefaultAsync();

            if (returnedUser?.Inquilino == null) return BadRequest("Este usuario no pertenece a ninguna empresa");

            var inquilinoId = returnedUser.Inquilino.InquilinoId;

            // Read-only query limited to the caller's tenant and to active products only.
            var query = context.Productos
                .AsNoTracking()
                .Where(p => p.InquilinoId == inquilinoId && p.Activo);

            // Only an explicit true removes services (Es_Servicio). A null or false value returns
            // services and stock items alike.
            if (soloAlmacenables == true)
                query = query.Where(p => !p.Es_Servicio);

            // The projection runs in SQL, so only the listed columns are fetched. The rows come
            // back ordered by Nombre.
            var productos = await query
                .OrderBy(p => p.Nombre)
                .Select(p => new ProductoLiteDTO
                {
                    ProductoId = p.ProductoId,
                    Nombre = p.Nombre,
                    CodigoSKU = p.CodigoSKU,
                    Costo = p.Costo,
                    Es_Servicio = p.Es_Servicio,
                    Activo = p.Activo,
                    TrackingMode = p.TrackingMode,
                    ContenedorDefaultId = p.ContenedorDefaultId
                })
                .ToListAsync();

            return productos;
        }

        [HttpPost]
        public async Task<ActionResult<Guid>> Post(Producto producto)
        {
            

            var user = await userManager.GetUserAsync(HttpContext.User); ;
            var returnedUser = context.Users.Include(x => x.Inquilino)
                                        .Where(x => x.Id == user.Id)
                                        .FirstOrDefault();

            // The tenant always comes from the signed-in user and overwrites any InquilinoId sent
            // in the body.
            producto.InquilinoId = returnedUser.Inquilino.InquilinoId;
            producto.Activo = true;
            // The SAT product/service key is required. Only its id is kept and the navigation is
            // cleared, because context.Add marks the whole reachable graph as Added and would
            // otherwise try to insert the catalog row.
            if (producto.ClaveProdServ != null)
            {
                producto.ClaveprodservId = producto.ClaveProdServ.ClaveprodservId;
                producto.ClaveProdServ = null;
            }
            else
            {
                    return BadRequest("Se requiere una Clave de Producto o Servicio");
              
            }

            // Same treatment for the unit key: keep the id, drop the navigation, or return 400
            // when it is missing.
            if (producto.Claveunidad != null)
            {
                producto.ClaveunidadId = producto.Claveunidad.ClaveunidadId;
                producto.Claveunidad = null;
            }
            else
            
            {
                return BadRequest("Se requiere una Clave de Unidad");
            }

            // The warehouse is optional. With one, its ClavedeAlmacenaje and AlmacenId are copied.
            // Without one, the label becomes "Sin Almacen" and AlmacenId keeps whatever the
            // request carried.
            if (producto.Almacen != null)
            {
                producto.ClavedeAlmacenaje = producto.Almacen.ClavedeAlmacenaje;
                producto.AlmacenId = producto.Almacen.AlmacenId;
                producto.Almacen = null;
            }
            else
            {
                producto.ClavedeAlmacenaje = "Sin Almacen";
                producto.Almacen = null;
            }

            // The taxes and price rows are held aside here. They are taken off the product for the
            // first save and attached afterwards with foreign keys that point at the saved
            // ProductoId.
            var impuestos = producto.Impuestos ?? new List<ImpuestoProducto>();
            var listaPrecios = producto.ListaPrecios ?? new List<PrecioProducto>();
            // Validation runs before anything is written. An error returns 400 and no row is
            // saved.
            var (conceptosPrecio, errorPrecio) = await ObtenerConceptosListaPrecios(listaPrecios, producto.InquilinoId);

            if (!string.IsNullOrWhiteSpace(errorPrecio)) return BadRequest(errorPrecio);

            // This mutates the product's two sale prices and every row of listaPrecios in place,
            // using the taxes in force today.
            await NormalizarPreciosDeVenta(producto, impuestos, listaPrecios);

            // With both collections nulled, the first SaveChangesAsync inserts only the product
            // row.
            producto.Impuestos = null;
            producto.ListaPrecios = null;

            context.Add(producto);
            await context.SaveChangesAsync();

            // Each tax link is reduced to its two foreign keys. The Impuesto and Producto
            // navigations are cleared so the tax definitions are not inserted again.
            foreach (var i in impuestos)
            {
                i.ImpuestoId = i.Impuesto?.ImpuestoId ?? i.ImpuestoId;
                i.ProductoId = producto.ProductoId;
                i.Impuesto = null;
                i.Producto = null;
            }

            // Each price row gets a new id and the product's key, then is queued for insertion
            // with the second save.
            foreach (var precio in listaPrecios)
            {
                PrepararPrecioProducto(precio, producto.ProductoId, conceptosPrecio);
                context.PrecioProductos.Add(precio);
            }

            // The context is already tracking this product after the first save, so this returns
            // the tracked entity. The mapped values and the Impuestos collection are then written
            // by the second SaveChangesAsync.
            var productoDB = await context.Productos.FirstOrDefaultAsync(x => x.ProductoId == producto.ProductoId);

            if (productoDB == null) return NotFound();
            productoDB = mapper.Map(producto, productoDB);
            productoDB.Impuestos = impuestos;
            await context.SaveChangesAsync();
            // Returns the key that EF Core assigned to the product during the first save.
            return producto.ProductoId;
        }

        [HttpGet("{id}")]
        [AllowAnonymous]
        public async Task<ActionResult<ProductoDetallesDTO>> Get(Guid id)
        {
            // Anonymous callers see the products of this fixed InquilinoId. A signed-in user
            // without a tenant gets 404 instead of falling back to it.
            var inquilinoId = Guid.Parse("F54E6B72-2FB3-442F-20C2-08D859954C80");
            if (await userManager.GetUserAsync(HttpContext.User) != null)
            {
                var inquilinoUsuario = await ObtenerInquilinoIdUsuarioAsync();
                if (!inquilinoUsuario.HasValue) return NotFound();
                inquilinoId = inquilinoUsuario.Value;
            }

            // Loads the product with its categories, tax definitions, warehouse and price-list
            // concepts. A product from another tenant is treated as not found.
            Producto producto = await context.Productos.Where(x => x.ProductoId == id && x.InquilinoId == inquilinoId)
                                                       .Include(x => x.CategoriaProducto).ThenInclude(x => x.Categoria)
                                                       .Include(x => x.Impuestos).ThenInclude(x => x.Impuesto)
                                                       .Include(x => x.Almacen)
                                                       .Include(x => x.ListaPrecios).ThenInclude(x => x.ConceptoPrecio)
                                                       .FirstOrDefaultAsync();

            if (producto == null)
            {
                return NotFound();
            }

            var promedioVotos = 0.0;
            var votoUsuario = 0;

            // The average is computed only when at least one vote exists, because AverageAsync on
            // an empty non-nullable sequence throws. With no votes, both values stay 0.
            var existeVoto = await context.VotoProductos.AnyAsync(x => x.ProductoId == id);

            if (existeVoto)
            {
                promedioVotos = await context.VotoProductos.Where(x => x.ProductoId == id)
                                                           .AverageAsync(x => x.Voto);

                // The caller's own vote is looked up through the email held in Identity.Name.
                // VotoUsuario stays 0 when that user has not voted.
                if (HttpContext.User.Identity.IsAuthenticated)
                {
                    var user = await userManager.FindByEmailAsync(HttpContext.User.Identity.Name);
                    var userId = user.Id;

                    var votoActual = await context.VotoProductos.FirstOrDefaultAsync(x => x.ProductoId == id && x.UserId == userId);

                    if (votoActual != null)
                    {
                        votoUsuario = votoActual.Voto;
                    }
                }
            }

            // Categoria is flattened from the CategoriaProducto join rows into the plain list of
            // Categoria entities.
            var productoVisualizarDTO = new ProductoDetallesDTO()
            {
                Producto = producto,
                Categoria = producto.CategoriaProducto.Select(x => x.Categoria).ToList(),
                PromedioVotos = promedioVotos,
                VotoUsuario = votoUsuario,
            };

            return productoVisualizarDTO;
        }

        [HttpGet("{id}/ventas")]
        public async Task<ActionResult<List<ProductoVentasPorMesDTO>>> GetVentas(Guid id)
        {
            var inquilinoId = await ObtenerInquilinoIdUsuarioAsync();
            if (!inquilinoId.HasValue) return BadRequest("Este usuario no pertenece a ninguna empresa");

            var producto = await context.Productos
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ProductoId == id && x.InquilinoId == inquilinoId.Value);

            if (producto == null) return NotFound();

            // Only orders of the caller's tenant that are accepted, not cancelled, and contain at
            // least one cart line for this product are counted.
            var query = context.Ordenes
                .AsNoTracking()
                .Where(o => o.InquilinoId == producto.InquilinoId
                            && o.Aceptada
                            && !o.Cancelada
                            && o.Carrito.Articulos.Any(a => a.ProductoId == id));

            // Each matching cart line becomes one record, so an order holding the product on two
            // lines counts twice. The date is FechaOrden, or FechaCreacion when that is null.
            var registros = await query
                .SelectMany(o => o.Carrito.Articulos
                    .Where(a => a.ProductoId == id)
                    .Select(a => new
                    {
                        Fecha = o.FechaOrden ?? o.FechaCreacion,
                        ClienteId = o.ClienteId,
                        ClienteNombre = o.Cliente.Nombre,
                        Cantidad = a.Cantidad,
                        PrecioSinImpuestos = a.PrecioSinImpuestos,
                        PrecioConImpuestos = a.PrecioConImpuestos,
                        VerPrecioConImpuestos = a.VerPrecioConImpuestos,
                    }))
                .ToListAsync();

            // Grouping runs in memory after ToListAsync because IngresoDeVenta is a C# method.
            // Records with no date at all are dropped before grouping by year and month.
            var result = registros
                .Where(r => r.Fecha.HasValue)
                .GroupBy(r => new { r.Fecha!.Value.Year, r.Fecha.Value.Month })
                .Select(g => new ProductoVentasPorMesDTO
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    TotalCantidad = g.Sum(x => x.Cantidad),
                    TotalMonto = g.Sum(x => IngresoDeVenta(x.Cantidad, x.PrecioSinImpuestos, x.PrecioConImpuestos, x.VerPrecioConImpuestos)),
                    Clientes = g
                        .GroupBy(x => new { x.ClienteId, x.ClienteNombre })
                        .Select(cg => new ProductoVentaPorClienteDTO
                        {
                            ClienteId = cg.Key.ClienteId,
                            ClienteNombre = string.IsNullOrWhiteSpace(cg.Key.ClienteNombre) ? "Sin cliente" : cg.Key.ClienteNombre,
                            Cantidad = cg.Sum(x => x.Cantidad),
                            Total = cg.Sum(x => IngresoDeVenta(x.Cantidad, x.PrecioSinImpuestos, x.PrecioConImpuestos, x.VerPrecioConImpuestos)),
                        })
                        .OrderByDescending(x => x.Total)
                        .ThenBy(x => x.ClienteNombre)
                        .ToList(),
                })
                .OrderByDescending(x => x.Year)
                .ThenByDescending(x => x.Month)
                .ToList();

            return result;
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<ActionResult<HomePageDTO>> Get()
        {
            var usuario = await userManager.GetUserAsync(HttpContext.User);
            // Same fixed fallback tenant as in Get by id. A signed-in user replaces it with their
            // own tenant.
            var InquilinoId = Guid.Parse("F54E6B72-2FB3-442F-20C2-08D859954C80");
            if (usuario != null)
            {
                var usercontodo = context.Users.Include(x => x.Inquilino).Where(x => x.Id == usuario.Id).FirstOrDefault();
                InquilinoId = usercontodo.Inquilino.InquilinoId;
            }

            // The home page shows at most this many products.
            var cantidadRegistrosPorPagina = 5;

            
           
            
            // Returns at most five of the tenant's products, inactive ones included, and the
            // returned list is sorted by Fecha_publicacion newest first.
            var productosActivos = await context.Productos.Where(x => x.InquilinoId == InquilinoId)
                                                              .Take(cantidadRegistrosPorPagina)
                                                              .OrderByDescending(x => x.Fecha_publicacion)
                                                              .ToListAsync();

            var model = new HomePageDTO()
            {
                productosActivos = productosActivos,
                
            };

            return model;
        }

        [HttpGet("filtrar")]
        [AllowAnonymous]
        public async Task<ActionResult<List<Producto>>> Get([FromQuery] ParametrosBusquedaProductos parametrosBusqueda)

        {
            var usuario = await userManager.GetUserAsync(HttpContext.User);

            // The base query uses the fixed tenant. When a user is signed in it is rebuilt
            // entirely for that user's tenant.
            var productosQueryable = context.Productos.Where(x => x.InquilinoId == Guid.Parse("F54E6B72-2FB3-442F-20C2-08D859954C80"))
                                       .OrderByDescending(x => x.Fecha_publicacion)
                                       .AsQueryable();


            if (usuario != null)
            {
                var usercontodo = context.Users.Include(x => x.Inquilino).Where(x => x.Id == usuario.Id).FirstOrDefault();
           
                productosQueryable = context.Productos.Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                                           .OrderByDescending(x => x.Fecha_publicacion)
                                           .AsQueryable();
            }

            // The free text is split into terms, and BusquedaProductos.Filtrar adds the matching
            // conditions to the query.
            if (!string.IsNullOrWhiteSpace(parametrosBusqueda.Nombre))
            {
                var terminosBusqueda = BusquedaProductos.Tokenizar(parametrosBusqueda.Nombre);
                productosQueryable = BusquedaProductos.Filtrar(productosQueryable, terminosBusqueda);
            }

            // Activo false means no filter at all, not "inactive only".
            if (parametrosBusqueda.Activo)
            {
                productosQueryable = productosQueryable.Where(x => x.Activo == true);
            }

            

            // Keeps only products whose publication date is today or later.
            if (parametrosBusqueda.ProximosProductos)
            {
                var hoy = DateTime.Today;
                productosQueryable = productosQueryable.Where(x => x.Fecha_publicacion >= hoy);
            }

            if (parametrosBusqueda.CategoriaId != Guid.Empty)
            {
                // The first branch matches products linked directly to CategoriaId. The second
                // matches products linked to any category whose SubId equals CategoriaId. SubId
                // itself only chooses the branch and is never used as a filter value.
                if (parametrosBusqueda.SubId == Guid.Empty)
                    productosQueryable = productosQueryable.Where(x => x.CategoriaProducto.Select(y => y.CategoriaId).Contains(parametrosBusqueda.CategoriaId));
                else
                {

                    List<Categoria> listaSubs = await context.Categorias.Where(x => x.SubId == parametrosBusqueda.CategoriaId).ToListAsync();
                    List<Guid> listaGuidsSubs = new List<Guid>();
                    foreach (var Cat in listaSubs)
                    {
                        listaGuidsSubs.Add(Cat.CategoriaId);
                    }
                    productosQueryable = productosQueryable.Where(x => x.CategoriaProducto.Any(y => listaGuidsSubs.Contains(y.CategoriaId)));
                }
            }


            // Called with the full filtered query, before Paginar narrows it to one page.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(productosQueryable, parametrosBusqueda.CantidadRegistros);
            // Paginacion is rebuilt from Pagina and CantidadRegistros, which default to page 1 and
            // 10 rows.
            return await productosQueryable.Paginar(parametrosBusqueda.Paginacion).ToListAsync();
        }

        [HttpGet("Actualizar/{id}")]
        public async Task<ActionResult<ProductoActualizacionDTO>> PutGet(Guid id)
        {
            // Reuses Get(id), so the same tenant rules and the 404 for an unknown or foreign
            // product apply here.
            var productoDetallesDTO = await Get(id);
            if (productoDetallesDTO.Result is NotFoundResult) { return NotFound(); }

            var productoVisualizarDTO = productoDetallesDTO.Value;
            var categoriaSeleccionadosIds = productoVisualizarDTO.Categoria.Select(x => x.CategoriaId).ToList();
            // Loads every category whose id is not among the selected ones, so the edit form can
            // offer both lists.
            var categoriasNoSeleccionados = await context.Categorias.Where(x => !categoriaSeleccionadosIds.Contains(x.CategoriaId)).ToListAsync();

            var model = new ProductoActualizacionDTO();
            model.Producto = productoVisualizarDTO.Producto;
            model.CategoriaNoSeleccionados = categoriasNoSeleccionados;
            model.CategoriaSeleccionados = productoVisualizarDTO.Categoria;

            // The full catalog entries are loaded by their ids so the form receives the objects.
            // Either one is null if no row matches.
            var clave = await context.Claveprodserv.Where(x => x.ClaveprodservId == model.Producto.ClaveprodservId).FirstOrDefaultAsync();
            var unidad = await context.Claveunidad.Where(x => x.ClaveunidadId == model.Producto.ClaveunidadId).FirstOrDefaultAsync();
            model.Producto.ClaveProdServ = clave;
            model.Producto.Claveunidad = unidad;
            
            return model;
        }


        [HttpPut]
        public async Task<ActionResult> Put(Producto producto)
        {
            var inquilinoId = await ObtenerInquilinoIdUsuarioAsync();
            if (!inquilinoId.HasValue) return BadRequest("Este usuario no pertenece a ninguna empresa");

            // Loads the tracked product with its tax links and price rows, restricted to the
            // caller's tenant.
            var productoDB = await context.Productos.Include(x => x.Impuestos)
                                                    .Include(x => x.ListaPrecios).ThenInclude(x => x.ConceptoPrecio)
                                                    .FirstOrDefaultAsync(x => x.ProductoId == producto.ProductoId && x.InquilinoId == inquilinoId.Value);

            if (productoDB == null)
            {
                return NotFound();
            }

            var listaPrecios = producto.ListaPrecios ?? new List<PrecioProducto>();
            // The price rows are validated before anything changes. An invalid row returns 400 and
            // leaves the stored product untouched.
            var (conceptosPrecio, errorPrecio) = await ObtenerConceptosListaPrecios(listaPrecios, productoDB.InquilinoId);

            if (!string.IsNullOrWhiteSpace(errorPrecio)) return BadRequest(errorPrecio);

            productoDB = mapper.Map(producto, productoDB);
            // InquilinoId is set back to the caller's tenant after mapping, whatever the request
            // carried.
            productoDB.InquilinoId = inquilinoId.Value;


            // These raw deletes run at once, inside the transaction opened here and committed
            // after the SaveChangesAsync below; under the retrying strategy that transaction lives
            // inside ExecuteAsync. The interpolated id is sent as a SQL parameter. The category
            // links and price rows are then fully replaced by the request's collections.
            await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
            await using var transaccion = await context.Database.BeginTransactionAsync();
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM CategoriaProductos WHERE ProductoId = {producto.ProductoId};");
            await context.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM PrecioProductos WHERE ProductoId = {producto.ProductoId};");

            productoDB.CategoriaProducto = producto.CategoriaProducto;
            // The tax links are replaced by the request's collection, and those same links drive
            // the price normalization below.
            productoDB.Impuestos = producto.Impuestos;

            await NormalizarPreciosDeVenta(productoDB, productoDB.Impuestos, listaPrecios);

            // Every price row is inserted again with a new PrecioProductoId, so no row clashes
            // with the rows just deleted.
            foreach (var precio in listaPrecios)
            {
                PrepararPrecioProducto(precio, producto.ProductoId, conceptosPrecio);
                context.PrecioProductos.Add(precio);
            }

            await context.SaveChangesAsync();
            await transaccion.CommitAsync();
            });

            return NoContent();
        }

        /// <summary>
        /// Returns null both when nobody is signed in and when the user has no tenant. Each caller
        /// decides whether that becomes a 400 or a 404.
        /// </summary>
        private async Task<Guid?> ObtenerInquilinoIdUsuarioAsync()
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return null;

            var returnedUser = await context.Users.Include(x => x.Inquilino)
                                                  .Where(x => x.Id == user.Id)
                                                  .FirstOrDefaultAsync();

            return returnedUser?.Inquilino?.InquilinoId;
        }

        private async Task<(Dictionary<Guid, Concepto> Conceptos, string? Error)> ObtenerConceptosListaPrecios(List<PrecioProducto> listaPrecios, Guid inquilinoId)
        {
            // Each row names its concept either through the ConceptoPrecio navigation or through
            // the ConceptoPrecioId key. Rows with neither are skipped, and duplicates collapse.
            var conceptoIds = listaPrecios
                .Select(x => x.ConceptoPrecio?.ConceptoId ?? x.ConceptoPrecioId)
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Distinct()
                .ToList();

            // Only concepts of this tenant whose type is ListadoPrecios are loaded, keyed by
            // ConceptoId.
            var conceptosPrecio = await context.Conceptos
                .Where(x => conceptoIds.Contains(x.ConceptoId))
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x => x.Tipo == TipoDeConcepto.ListadoPrecios)
                .ToDictionaryAsync(x => x.ConceptoId);

            // A count mismatch means some id is unknown, belongs to another tenant, or is not a
            // price list. For example, rows referencing A, A and B give two ids; if only A is
            // found the count is 1, not 2, and the request fails.
            if (conceptosPrecio.Count != conceptoIds.Count)
            {
                return (conceptosPrecio, "La lista de precios seleccionada no existe para este inquilino");
            }

            // Returns the first error found. A row without a concept must carry its own Nombre,
            // and every row needs at least one positive price, with or without taxes.
            foreach (var precio in listaPrecios)
            {
                var conceptoId = precio.ConceptoPrecio?.ConceptoId ?? precio.ConceptoPrecioId;

                if (!conceptoId.HasValue && string.IsNullOrWhiteSpace(precio.Nombre))
                {
                    return (conceptosPrecio, "El nombre del precio es requerido");
                }

                if (precio.PrecioSinImpuestos <= 0 && precio.PrecioConImpuestos <= 0)
                {
                    return (conceptosPrecio, "Ingresa al menos un precio");
                }
            }

            return (conceptosPrecio, null);
        }

        /// <summary>
        /// Rows tied to a known concept take the concept's id and display name. Every row gets a
        /// new id and the product's key. Both navigations are cleared so only the foreign keys are
        /// saved.
        /// </summary>
        private static void PrepararPrecioProducto(PrecioProducto precio, Guid productoId, Dictionary<Guid, Concepto> conceptosPrecio)
        {
            var conceptoId = precio.ConceptoPrecio?.ConceptoId ?? precio.ConceptoPrecioId;

            if (conceptoId.HasValue && conceptosPrecio.TryGetValue(conceptoId.Value, out var concepto))
            {
                precio.ConceptoPrecioId = concepto.ConceptoId;
                precio.Nombre = ObtenerNombreConceptoPrecio(concepto);
            }

            precio.PrecioProductoId = Guid.NewGuid();
            precio.ProductoId = productoId;
            precio.Producto = null;
            precio.ConceptoPrecio = null;
        }

        private static string ObtenerNombreConceptoPrecio(Concepto concepto)
        {
            // Valor is the preferred name, and Descripcion is used when Valor is blank.
            return string.IsNullOrWhiteSpace(concepto.Valor)
                ? concepto.Descripcion
                : concepto.Valor;
        }

        // Carga la configuración de impuestos (porcentaje/agrupador/prioridad) de la
        // colección recibida: sólo los Impuesto vigentes hoy.
        private async Task<List<ImpuestoProducto>> CargarConfigImpuestos(IEnumerable<ImpuestoProducto>? impuestos)
        {
            var config = new List<ImpuestoProducto>();
            if (impuestos == null) return config;

            // Tax ids are taken from the navigation when present, otherwise from ImpuestoId, and
            // duplicates are removed.
            var ids = impuestos
                .Select(i => i.Impuesto?.ImpuestoId ?? i.ImpuestoId)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (ids.Count == 0) return config;

            var hoy = DateTime.Today;

            // The definitions are read untracked. Only those CalculadoraImpuestos.EstaVigente
            // accepts for today go into the result, wrapped in new ImpuestoProducto objects rather
            // than the caller's.
            var definiciones = await context.Impuesto
                .AsNoTracking()
                .Where(x => ids.Contains(x.ImpuestoId))
                .ToListAsync();

            foreach (var impuesto in definiciones)
            {
                if (!CalculadoraImpuestos.EstaVigente(impuesto, hoy)) continue;

                config.Add(new ImpuestoProducto
                {
                    ImpuestoId = impuesto.ImpuestoId,
                    Impuesto = impuesto,
                });
            }

            return config;
        }

        // El producto trae uno de los dos precios; el otro se deriva aplicando la
        // configuración de impuestos activos.
        private static (decimal sin, decimal con) DerivarPreciosConImpuestos(decimal sin, decimal con, List<ImpuestoProducto> config)
        {
            if (config != null && config.Count > 0)
            {
                // With taxes in force, the base price is worked back from the with-tax price only
                // when the base is missing. The with-tax price is then always recomputed from the
                // base, so a with-tax price sent alongside a positive base is overwritten.
                if (sin <= 0 && con > 0)
                    sin = CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(con, config);

                // A snapshot for a quantity of 1 is built from the base price, and the unit
                // with-tax price is read from it.
                var snapshot = CalculadoraImpuestos.CongelarDesdeProducto(sin, 1, config);
                con = CalculadoraImpuestos.PrecioUnitarioConImpuestos(sin, snapshot);
            }
            else if (con <= 0 && sin > 0)
            {
                con = sin;
            }
            else if (sin <= 0 && con > 0)
            {
                sin = con;
            }

            return (sin, con);
        }

        // Deriva Precio_de_Venta_SinImpuesto (sin impuestos) y Precio_de_Venta (con impuestos),
        // así como los precios de la lista de precios, aplicando los impuestos activos.
        private async Task NormalizarPreciosDeVenta(Producto producto, IEnumerable<ImpuestoProducto>? impuestos, List<PrecioProducto>? listaPrecios)
        {
            // The tax configuration is loaded once and applied to the product's two sale prices
            // and to every price-list row.
            var config = await CargarConfigImpuestos(impuestos);

            (producto.Precio_de_Venta_SinImpuesto, producto.Precio_de_Venta) =
                DerivarPreciosConImpuestos(producto.Precio_de_Venta_SinImpuesto, producto.Precio_de_Venta, config);

            if (listaPrecios != null)
            {
                foreach (var precio in listaPrecios)
                {
                    (precio.PrecioSinImpuestos, precio.PrecioConImpuestos) =
                        DerivarPreciosConImpuestos(precio.PrecioSinImpuestos, precio.PrecioConImpuestos, config);
                }
            }
        }

        /// <summary>
        /// The unit price is the with-tax price only when the line was shown with taxes and that
        /// price is positive; otherwise it is the base price. Example: 3 units at 10.00 base and
        /// 11.60 with tax, shown with tax, gives 34.80; shown without tax, it gives 30.00. Rounding
        /// is to two decimals, away from zero, so 3 × 1.005 = 3.015 becomes 3.02.
        /// </summary>
        internal static decimal IngresoDeVenta(int cantidad, decimal precioSinImpuestos, decimal precioConImpuestos, bool verPrecioConImpuestos)
        {
            var unitario = verPrecioConImpuestos && precioConImpuestos > 0
                ? precioConImpuestos
                : precioSinImpuestos;

            return Math.Round(unitario * cantidad, 2, MidpointRounding.AwayFromZero);
        }

        [HttpGet("historial/{id}")]
        public async Task<ActionResult<List<HistorialPrecioDTO>>> GetHistorial(Guid id)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return Unauthorized("Sesion invalida, favor de iniciar sesion de nuevo");

            var returnedUser = await context.Users
                .Include(x => x.Inquilino)
                .Where(x => x.Id == user.Id)
                .FirstOrDefaultAsync();

            if (returnedUser?.Inquilino == null) return BadRequest("Este usuario no pertenece a ninguna empresa");

            var inquilinoId = returnedUser.Inquilino.InquilinoId;

            var producto = await context.Productos.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ProductoId == id && x.InquilinoId == inquilinoId);

            if (producto == null) return NotFound();

            // The id is compared as lowercase text. Product records must match ClaveRegistro
            // exactly, while tax-link records match when their ClaveRegistro contains the id.
            var idTexto = id.ToString().ToLower();
            // At most the 500 newest audit records are read, from the caller's tenant only.
            var registrosAuditoria = await context.RegistrosAuditoria.AsNoTracking()
                .Where(r => r.InquilinoId == inquilinoId
                            && r.ClaveRegistro != null
                            && ((r.Entidad == "Productos" && r.ClaveRegistro == idTexto)
                                || (r.Entidad == "ImpuestoProducto" && r.ClaveRegistro.Contains(idTexto))))
                .OrderByDescending(r => r.FechaHora)
                .Take(500)
                .ToListAsync();

            var resultado = new List<HistorialPrecioDTO>();

            foreach (var reg in registrosAuditoria)
            {
                try
                {
                    // The user label is the name when present, then the email, then the raw
                    // UserId.
                    var usuario = !string.IsNullOrWhiteSpace(reg.UsuarioNombre) ? reg.UsuarioNombre
                                : !string.IsNullOrWhiteSpace(reg.UsuarioEmail) ? reg.UsuarioEmail
                                : reg.UserId;

                    // A tax change is reported as a single entry with no before or after values.
                    // "Crear" and "Eliminar" get their own labels, and any other action is shown
                    // as plain "Impuesto".
                    if (reg.Entidad == "ImpuestoProducto")
                    {
                        string? accionImp = reg.Accion == "Crear" ? "Impuesto agregado"
                                          : reg.Accion == "Eliminar" ? "Impuesto quitado"
                                          : "Impuesto";
                        resultado.Add(new HistorialPrecioDTO
                        {
                            FechaHora = reg.FechaHora,
                            Usuario = usuario,
                            Accion = accionImp,
                            Campo = "Impuesto",
                            ValorAnterior = null,
                            ValorNuevo = null,
                        });
                        continue;
                    }

                    // Cambios must hold a JSON object. Only properties named in
                    // CamposPrecioHistorial produce entries, one per changed field.
                    if (string.IsNullOrWhiteSpace(reg.Cambios)) continue;

                    using var doc = System.Text.Json.JsonDocument.Parse(reg.Cambios);
                    if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (!CamposPrecioHistorial.Contains(prop.Name)) continue;

                        // For "Crear" the property value itself is the new value. For "Modificar"
                        // the value must be an object with "anterior" and/or "nuevo". Any other
                        // action adds nothing.
                        if (reg.Accion == "Crear")
                        {
                            resultado.Add(new HistorialPrecioDTO
                            {
                                FechaHora = reg.FechaHora,
                                Usuario = usuario,
                                Accion = "Crear",
                                Campo = prop.Name,
                                ValorAnterior = null,
                                ValorNuevo = ValorJsonHistorial(prop.Value),
                            });
                        }
                        else if (reg.Accion == "Modificar")
                        {
                            if (prop.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                            string? anterior = null;
                            string? nuevo = null;

                            if (prop.Value.TryGetProperty("anterior", out var antEl)) anterior = ValorJsonHistorial(antEl);
                            if (prop.Value.TryGetProperty("nuevo", out var nuevEl)) nuevo = ValorJsonHistorial(nuevEl);

                            resultado.Add(new HistorialPrecioDTO
                            {
                                FechaHora = reg.FechaHora,
                                Usuario = usuario,
                                Accion = "Modificar",
                                Campo = prop.Name,
                                ValorAnterior = anterior,
                                ValorNuevo = nuevo,
                            });
                        }
                    }
                }
                catch
                {
                }
            }

            // The entries are sorted again because one record can produce several. The result is
            // cut to the newest 100.
            return resultado
                .OrderByDescending(x => x.FechaHora)
                .Take(100)
                .ToList();
        }

        private static string? ValorJsonHistorial(System.Text.Json.JsonElement el)
        {
            // A string comes back unquoted, null or undefined becomes null, and any other kind
            // comes back as its raw JSON text. For example, 12.5 gives "12.5" and true gives
            // "true".
            return el.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => el.GetString(),
                System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonValueKind.Undefined => null,
                _ => el.GetRawText()
            };
        }



        /// <summary>
        /// Bound from the query string of the filtrar endpoint. Paginacion is built afresh from
        /// Pagina and CantidadRegistros on every read.
        /// </summary>
        public class ParametrosBusquedaProductos
        {
            public PaginacionDTO Paginacion
            {
                get { return new PaginacionDTO { Pagina = Pagina, CantidadRegistros = CantidadRegistros }; }
            }

            public int Pagina { get; set; } = 1;
            public int CantidadRegistros { get; set; } = 10;
            public string Nombre { get; set; } = null!;
            public Guid CategoriaId { get; set; } 

            public Guid SubId { get; set; }
            public bool Activo { get; set; }
            public bool ProximosProductos { get; set; }
            public bool MasVotadas { get; set; }
        }

        [HttpDelete("{id}")]
        public async Task<ActionResult> Delete(Guid id)
        {
            var inquilinoId = await ObtenerInquilinoIdUsuarioAsync();
            if (!inquilinoId.HasValue) return BadRequest("Este usuario no pertenece a ninguna empresa");

            // Existence is checked within the caller's tenant before deleting, so an id from
            // another tenant gets 404.
            var existeProducto = await context.Productos.AnyAsync(x => x.ProductoId == id && x.InquilinoId == inquilinoId.Value);
            if (!existeProducto)
            {
                return NotFound();
            }

            // A stub that carries only the key is attached and marked for deletion.
            // SaveChangesAsync then issues the delete without loading the product first.
            context.Remove(new Producto() { ProductoId = id });
            await context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// These are the property names in the audit Cambios JSON that the history treats as price
        /// fields. The HashSet uses the default comparer, so matching is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> CamposPrecioHistorial =
            ["Precio_de_Venta", "Precio_de_Venta_SinImpuesto", "Costo", "Descuento", "Margen_de_Ganancia"];

        [HttpGet("buscar/{textoBusqueda}")]
        public async Task<ActionResult<List<Producto>>> Get(string textoBusqueda, [FromQuery] int? limite = null)
        {
            var user = await userManager.GetUserAsync(HttpContext.User);
            if (user == null) return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            var returnedUser = await context.Users.Include(x => x.Inquilino)
                                        .Where(x => x.Id == user.Id)
                                        .FirstOrDefaultAsync(HttpContext.RequestAborted);
            if (returnedUser == null) return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            // An InquilinoId claim in the token takes precedence. If the claim is absent or not a
            // valid Guid, the tenant comes from the user's Inquilino.
            var inquilinoIdClaim = HttpContext.User.FindFirst("InquilinoId")?.Value;
            var inquilinoId = Guid.TryParse(inquilinoIdClaim, out var inquilinoIdDelToken)
                ? inquilinoIdDelToken
                : returnedUser.Inquilino?.InquilinoId;

            if (!inquilinoId.HasValue) return BadRequest("Este usuario no pertenece a ninguna empresa");

            var terminos = BusquedaProductos.Tokenizar(textoBusqueda);
            // Text that yields no search terms returns an empty list without querying products.
            if (terminos.Count == 0) return new List<Producto>();

            // Matching candidates are fetched with only the text columns that ranking needs. The
            // full products are loaded later for the chosen ids only.
            var candidatos = await BusquedaProductos.Filtrar(
                    context.Productos
                        .AsNoTracking()
                        .Where(x => x.InquilinoId == inquilinoId.Value),
                    terminos)
                .Select(x => new ProductoBusquedaCandidato
                {
                    ProductoId = x.ProductoId,
                    Nombre = x.Nombre,
                    NombreCorto = x.NombreCorto,
                    Descripcion = x.Descripcion,
                    CodigoSKU = x.CodigoSKU,
                    CodigoBarras = x.CodigoBarras,
                })
                .ToListAsync(HttpContext.RequestAborted);

            if (candidatos.Count == 0) return new List<Producto>();

            // Sales figures for the candidates are fetched so that BusquedaProductos.Ordenar can
            // weigh them in the ranking.
            var ventasPorProducto = await BusquedaProductos.ObtenerVentasAsync(
                context,
                inquilinoId.Value,
                candidatos.Select(x => x.ProductoId).ToList(),
                HttpContext.RequestAborted);

            var ids = BusquedaProductos.Ordenar(candidatos, terminos, ventasPorProducto)
                .Select(x => x.ProductoId);

            if (limite.HasValue)
            {
                // The limit is clamped between 1 and 50: 0 becomes 1 and 200 becomes 50. Without a
                // limit, every ranked candidate is returned.
                ids = ids.Take(Math.Clamp(limite.Value, 1, 50));
            }

            var idsSeleccionados = ids.ToList();
            // The dictionary lookup does not keep the ranking order, so the list below rebuilds it
            // from idsSeleccionados.
            var productos = await context.Productos
                .AsNoTracking()
                .Where(p => idsSeleccionados.Contains(p.ProductoId))
                .Include(p => p.ListaPrecios).ThenInclude(p => p.ConceptoPrecio)
                .Include(p => p.Impuestos).ThenInclude(i => i.Impuesto)
                .ToDictionaryAsync(p => p.ProductoId, HttpContext.RequestAborted);

            // Products are returned in ranked order, and any id with no loaded product is skipped.
            return idsSeleccionados
                .Where(productos.ContainsKey)
                .Select(id => productos[id])
                .ToList();
        }

    }
}
