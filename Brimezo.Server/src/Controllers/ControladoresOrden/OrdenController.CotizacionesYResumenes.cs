using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Folios;
using Brimezo.Server.Services.Reportes;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Linq;

using Microsoft.Data.SqlClient;
using SkiaSharp;

using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using Microsoft.AspNetCore.Mvc.ModelBinding;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {
        [Route("GraficaMensual")]
        [HttpGet]
        public async Task<ActionResult<List<GraficaMensualDTO>>> GetGraficaMensual([FromQuery] bool refresh = false)
        {
            // Se mantiene el comportamiento actual de usar el primer inquilino que pertenezca al usuario.
            var inquilinoId = await ObtenerInquilinoActualAsync();
            if (inquilinoId == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna empresa");
            }

            var fechaInicial = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(-11);
            var cacheKey = $"GraficaMensual:{inquilinoId.Value}:{fechaInicial:yyyyMM}";

            if (refresh)
            {
                cache.Remove(cacheKey);
            }

            if (cache.TryGetValue(cacheKey, out List<GraficaMensualDTO>? cached))
            {
                return cached!;
            }

            var reporte = await reportes.ObtenerGraficaMensualAsync(inquilinoId.Value, fechaInicial, HttpContext.RequestAborted);
            cache.Set(cacheKey, reporte, TimeSpan.FromHours(1));

            return reporte;
        }

        [Route("ResumenSinPago")]
        [HttpGet]
        public async Task<ActionResult<ResumenOrdenesDTO>> GetResumenSinPago()
        {
            var inquilinoId = await ObtenerInquilinoActualAsync();
            if (inquilinoId == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna empresa");
            }

            var reporte = await reportes.ObtenerResumenSinPagoAsync(inquilinoId.Value, HttpContext.RequestAborted);
            return reporte;
        }

        private async Task<Guid?> ObtenerInquilinoActualAsync()
        {
            var claimInquilinoId = User.FindFirst("InquilinoId")?.Value;
            if (Guid.TryParse(claimInquilinoId, out var inquilinoDesdeToken))
            {
                return inquilinoDesdeToken;
            }

            var userId = _userManager.GetUserId(User);
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }

            // Se mantiene el comportamiento actual de usar el primer inquilino (como querys de cotizaciones).
            return await context.Users
                .AsNoTracking()
                .Where(x => x.Id == userId)
                .Select(x => x.Inquilino == null ? (Guid?)null : x.Inquilino.InquilinoId)
                .FirstOrDefaultAsync(HttpContext.RequestAborted);
        }

        [Route($"OrdenesSinPago/{{ClienteId}}")]
        [HttpGet]
        public async Task<ActionResult<List<Orden>>> GetPendientePagos(Guid ClienteId)
        {

            var consulta = context.Ordenes.AsQueryable();
            var user = await _userManager.GetUserAsync(HttpContext.User!);
            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            consulta = consulta.Include(x => x.MetododePago).Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            consulta = consulta.Where(x => x.Cliente.ClienteId == ClienteId);

            // Accepted, uncancelled orders still owed: AdeudoPendiente is the total less this
            // order's payments, as the receivables report computes it.
            var ordenes = await consulta.Include(x => x.Cliente).Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos).Where(x => x.Aceptada && !x.Cancelada).ToListAsync();
            return ordenes.Where(x => x.AdeudoPendiente > 0).ToList();
        }



        // Copia repetida: se compila Put de OrdenController.ActualizarOrden.cs
#if false
        /// <summary>
        /// Actualiza únicamente cotizaciones sin ningún pago, conservando el mismo OrdenId.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult> Put(Orden orden)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var idCotizacion = orden.OrdenId;

            var cotizacionActual = await context.Ordenes
                .Include(x => x.ListaDePagos)
                .FirstOrDefaultAsync(x => x.OrdenId == idCotizacion && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (cotizacionActual == null)
            {
                return NotFound();
            }

            if (cotizacionActual.ListaDePagos.Any())
            {
                return BadRequest("Esta cotización ya tiene pagos registrados, por lo que no se puede editar.");
            }

            orden.ClienteId = orden.Cliente?.ClienteId;
            orden.Cliente = null;

            if (orden.Direccion != null)
            {
                orden.DireccionId = orden.Direccion.DireccionId;
                orden.Direccion = null;
            }

            if (orden.Contacto != null)
            {
                orden.ContactoId = orden.Contacto.ContactoId;
                orden.Contacto = null;
            }

            if (orden.Comprador != null)
            {
                orden.CompradorId = orden.Comprador.ContactoId;
                orden.Comprador = null;
            }

            orden.MetododePagoId = orden.MetododePago?.MetododePagoId;
            orden.MetododePago = null;
            orden.InquilinoId = usercontodo.Inquilino.InquilinoId;
            orden.OrdenId = idCotizacion;

            if (orden.Carrito != null)
            {
                var Carrito = new Carrito()
                {
                    CarritoId = Guid.NewGuid(),
                    Articulos = new List<ArticuloCarrito>(),
                    TiempoDeVidaEnSegundos = 100,
                    UltimoAcceso = DateTime.Now
                };

                var articulosNuevos = new List<ArticuloCarrito>();

                foreach (var a in orden.Carrito.Articulos)
                {
                    var articuloExistente = cotizacionActual.Carrito?.Articulos
                        .FirstOrDefault(x => x.ArticuloCarritoId == a.ArticuloCarritoId);

                    var producto = await context.Productos
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.ProductoId == a.ProductoId);

                    if (producto == null)
                    {
                        return BadRequest($"El producto del artículo {a.ArticuloCarritoId} no existe.");
                    }

                    var articulo = new ArticuloCarrito()
                    {
                        ArticuloCarritoId = articuloExistente?.ArticuloCarritoId ?? Guid.NewGuid(),
                        ProductoId = a.ProductoId,
                        Cantidad = a.Cantidad,
                        PrecioSinImpuestos = a.PrecioSinImpuestos,
                        PrecioConImpuestos = a.PrecioConImpuestos,
                        VerPrecioConImpuestos = a.VerPrecioConImpuestos,
                        Carrito = Carrito
                    };

                    articulosNuevos.Add(articulo);
                }

                orden.Carrito = Carrito;

                context.Entry(cotizacionActual).State = EntityState.Modified;
                context.ChangeTracker.TrackGraph(orden, node =>
                {
                    if (node.Entry.IsKeySet)
                    {
                        node.Entry.State = EntityState.Modified;
                    }
                    else
                    {
                        node.Entry.State = ObtenerEstadoParaGrafoDesadjuntado(node.Entry);
                    }
                });

                foreach (var articulo in orden.Carrito.Articulos)
                {
                    var articuloEntry = context.ChangeTracker.Entries<ArticuloCarrito>()
                        .First(e => e.Entity == articulo);

                    if (articuloEntry.Entity.ArticuloCarritoId == Guid.Empty)
                    {
                        articuloEntry.State = EntityState.Added;
                    }
                    else
                    {
                        articuloEntry.State = EntityState.Modified;
                    }
                }

                // Eliminar artículos removidos del carrito
                var articulosAEliminar = cotizacionActual.Carrito?.Articulos
                    .Where(x => !articulosNuevos.Any(n => n.ArticuloCarritoId == x.ArticuloCarritoId))
                    .ToList() ?? new List<ArticuloCarrito>();

                foreach (var articuloEliminado in articulosAEliminar)
                {
                    context.ArticuloCarritos.Remove(articuloEliminado);
                }

                // Si ya no hay artículos en ningún carrito, limpiar la referencia del carrito.
                var carritoId = cotizacionActual.CarritoId ?? orden.CarritoId;
                if (carritoId.HasValue)
                {
                    var quedaAlgunArticuloEnCarrito = await context.ArticuloCarritos
                        .AsNoTracking()
                        .AnyAsync(x => x.CarritoId == carritoId.Value);

                    if (!quedaAlgunArticuloEnCarrito)
                    {
                        cotizacionActual.Carrito = null;
                        cotizacionActual.CarritoId = null;

                        orden.Carrito = null;
                        orden.CarritoId = null;
                    }
                }
            }

            if (cotizacionActual.Cancelada != orden.Cancelada)
            {
                if (orden.Cancelada == true && cotizacionActual.FacturaId.HasValue)
                {
                    return BadRequest("No puedes cancelar la orden porque ya tiene factura generada.");
                }

                if (orden.Cancelada != true && cotizacionActual.FacturaId.HasValue)
                {
                    var facturaActual = await context.Facturas
                        .FirstOrDefaultAsync(x => x.FacturaId == cotizacionActual.FacturaId.Value);

                    if (facturaActual?.Pagada == true)
                    {
                        return BadRequest("No puedes desmarcar cancelada porque la factura ya aparece en pagos.");
                    }
                }
            }

            orden.EstadoCumplimiento = EstadoCumplimientoOrden.Pendiente;
            orden.EstadoCompra = EstadoCompraOrden.Disponible;
            orden.FechaEntrega = null;
            orden.FechaEnvio = null;
            orden.FechaEntregaReal = null;
            orden.FechaConfirmacionProveedor = null;
            orden.FechaRecepcionCompleta = null;
            orden.RowVersion = null;
            orden.ReservasInventario = new List<ReservaInventarioOrden>();
            orden.Envios = new List<EnvioOrden>();
            orden.Eventos = new List<EventoOrden>();
            orden.EventosCompra = new List<EventoCompraOrden>();

            context.Entry(cotizacionActual).CurrentValues.SetValues(orden);
            context.Entry(cotizacionActual).State = EntityState.Modified;

            // Preservar fecha de creación original y actualizar modificación
            if (cotizacionActual.FechaCreacion.HasValue)
            {
                context.Entry(cotizacionActual).Property(x => x.FechaCreacion).IsModified = false;
            }
            if (cotizacionActual.FechaCreacion == null)
            {
                cotizacionActual.FechaCreacion = DateTime.Now;
            }
            cotizacionActual.FechaModificacion = DateTime.Now;

            // Mantener sincronizada la foreign key con el método de pago seleccionado.
            cotizacionActual.MetododePagoId = orden.MetododePagoId;

            // No tocar tablas relacionadas de pagos en edición de cotización sin pagos.
            context.Entry(cotizacionActual).Reference(x => x.Cliente).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.Direccion).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.Contacto).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.Comprador).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.MetododePago).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.Carrito).IsModified = false;
            context.Entry(cotizacionActual).Reference(x => x.FacturaCancelada).IsModified = false;
            context.Entry(cotizacionActual).Collection(x => x.ListaDePagos).IsModified = false;

            await context.SaveChangesAsync();
            await SincronizarOrdenContabilidad(cotizacionActual.InquilinoId, cotizacionActual.OrdenId);

            return Ok();
        }
#endif

        [Route($"FiltrarParaDetalles/{{id}}")]
        [HttpGet]
        public async Task<ActionResult<List<Orden>>> GetFiltrarParaDetalles([FromQuery] PaginacionDTO paginacion, Guid id)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            var queryable = context.Ordenes
                .Include(x => x.Cliente)
                .Include(x => x.Carrito).ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .Include(x => x.MetododePago)
                .Where(x => x.InquilinoId == usercontodo.Inquilino.InquilinoId)
                .Where(x => x.Cliente.ClienteId == id)
                .AsQueryable();
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            var result = await queryable.OrderByDescending(x => x.FolioCotizacion).Paginar(paginacion).ToListAsync();

            return result;
        }
        /// <summary>
        /// Actualiza cotizaciones y tabula pushes en la ListaDePagos
        /// </summary>


        [Route("EditarCotizacion")]
        [HttpPut]
        public async Task<ActionResult> PutCotizacion(Orden orden)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            orden.InquilinoId = usercontodo.Inquilino.InquilinoId;

            var idCotizacion = orden.OrdenId;
            var ordenExistente = await context.Ordenes.Include(x => x.Envios).Include(x => x.Eventos).Include(x => x.ReservasInventario).FirstOrDefaultAsync(x => x.OrdenId == idCotizacion && x.InquilinoId == orden.InquilinoId);
            if (ordenExistente == null)
            {
                return NotFound();
            }
            orden.Direccion = null;
            orden.Cliente = null;
            orden.Contacto = null;
            orden.Comprador = null;
            orden.MetododePago = null;
            if (orden.Carrito != null)
            {
                var resultCarrito = context.Carritos.FirstOrDefault(x => x.CarritoId == orden.Carrito.CarritoId);
                if (resultCarrito == null)
                {
                    var Carrito = new Carrito()
                    {
                        CarritoId = orden.Carrito.CarritoId,
                        Articulos = new List<ArticuloCarrito>(),
                        TiempoDeVidaEnSegundos = 100,
                        UltimoAcceso = DateTime.Now
                    };
                    var List = new List<ArticuloCarrito>();
                    foreach (var x in orden.Carrito.Articulos)
                    {

                        var result2 = context.ArticuloCarritos.Include(x => x.Producto).FirstOrDefault(f => f.ArticuloCarritoId == x.ArticuloCarritoId);
                        if (result2 == null)
                        {
                            var Articulo = new ArticuloCarrito()
                            {
                                ArticuloCarritoId = x.ArticuloCarritoId,
                                ProductoId = x.ProductoId,
                                Cantidad = x.Cantidad,
                                PrecioSinImpuestos = x.PrecioSinImpuestos,
                                PrecioConImpuestos = x.PrecioConImpuestos,
                                VerPrecioConImpuestos = x.VerPrecioConImpuestos,
                                Carrito = Carrito

                            };
                            List.Add(Articulo);

                        }
                        else
                        {
                            result2.PrecioSinImpuestos = x.PrecioSinImpuestos;
                            result2.PrecioConImpuestos = x.PrecioConImpuestos;

                            result2.VerPrecioConImpuestos = x.VerPrecioConImpuestos;
                            List.Add(result2);
                        }


                    }
                    orden.Carrito = Carrito;
                    orden.Carrito.Articulos = List;
                    orden.CarritoId = Carrito.CarritoId;
                    context.Add(orden);
                }
                else
                {
                    foreach (var x in orden.Carrito.Articulos)
                    {
                        var result2 = context.ArticuloCarritos.FirstOrDefault(f => f.ArticuloCarritoId == x.ArticuloCarritoId);
                        if (result2 == null)
                        {
                            var articuloCarrito = new ArticuloCarrito()
                            {
                                ArticuloCarritoId = x.ArticuloCarritoId,
                                ProductoId = x.ProductoId,
                                Cantidad = x.Cantidad,
                                PrecioSinImpuestos = x.PrecioSinImpuestos,
                                PrecioConImpuestos = x.PrecioConImpuestos,
                                VerPrecioConImpuestos = x.VerPrecioConImpuestos,
                                Carrito = resultCarrito


                            };
                            context.Add(articuloCarrito);

                        }
                        else
                        {
                            if (result2.Carrito.Articulos == null)
                            {
                                result2.Carrito.Articulos = new List<ArticuloCarrito>();
                            }

                            var articuloModificado = new ArticuloCarrito()
                            {
                                ArticuloCarritoId = x.ArticuloCarritoId,
                                ProductoId = x.ProductoId,
                                Cantidad = x.Cantidad,
                                PrecioSinImpuestos = x.PrecioSinImpuestos,
                                PrecioConImpuestos = x.PrecioConImpuestos,
                                VerPrecioConImpuestos = x.VerPrecioConImpuestos,
                                Carrito = resultCarrito


                            };
                            context.Entry(result2).CurrentValues.SetValues(articuloModificado);

                        }


                    }
                    orden.Carrito = resultCarrito;

                }

            }

            var registroActual = await context.Ordenes
            .Include(o => o.ListaDePagos)
            .FirstOrDefaultAsync(o => o.OrdenId == idCotizacion && o.InquilinoId == orden.InquilinoId);

            if (registroActual == null)
            {
                return NotFound();
            }

            // Si hay algun pago
            if (registroActual.ListaDePagos.Any())
            {
                if (registroActual.Cancelada != orden.Cancelada)
                {
                    if (orden.Cancelada == true && registroActual.FacturaId.HasValue)
                    {
                        return BadRequest("No puedes cancelar la orden porque ya tiene factura generada.");
                    }

                    // Si la factura ya fue pagada y se intenta desmarcar Cancelada, se bloquea.
                    if (orden.Cancelada != true && registroActual.FacturaId.HasValue)
                    {
                        var facturaActual = await context.Facturas
                            .FirstOrDefaultAsync(x => x.FacturaId == registroActual.FacturaId.Value);

                        if (facturaActual?.Pagada == true)
                        {
                            return BadRequest("No puedes desmarcar cancelada porque la factura ya aparece en pagos.");
                        }
                    }
                }

                // Verificar si la referencia del método de pago cambió
                bool metodoPagoReferenciaCambio = registroActual.MetododePagoId != orden.MetododePagoId;

                if (metodoPagoReferenciaCambio)
                {
                    // Cargar la entidad actual del método de pago
                    registroActual.MetododePago = await context.MetodosdePago
                .FirstOrDefaultAsync(m => m.MetododePagoId == orden.MetododePagoId);

                    // Si querés forzar la actualización de la referencia desde el DTO
                    registroActual.MetododePagoId = orden.MetododePagoId;
                    registroActual.MetododePago = orden.MetododePago;

                    var userResult = context.Users.FirstOrDefault(x => x.Id == HttpContext.User.Claims.ToList()[0].Value);
                    if (userResult != null)
                    {
                        orden.CreadoPorId = userResult.Id;
                    }
                    if (orden.FolioCotizacion == 0)
                    {
                        var siguiente = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
                        if (siguiente == null)
                            return BadRequest("No está configurado el folio de cotizaciones (Conceptos)");

                        orden.FolioCotizacion = siguiente.Value;
                    }

                    orden.CreadoPorId = user.Id;

                    // Guarda cambios en la orden actual
                    if (registroActual.FechaCreacion.HasValue)
                    {
                        context.Entry(registroActual).Property(x => x.FechaCreacion).IsModified = false; // mantener valor original
                    }
                    if (registroActual.FechaCreacion == null)
                    {
                        registroActual.FechaCreacion = DateTime.Now;
                    }

                    registroActual.FechaModificacion = DateTime.Now; // actualizar

                    context.Entry(registroActual).CurrentValues.SetValues(orden);
                }

                // Verificar si se agregó algún pago nuevo
                var pagosOriginales = registroActual.ListaDePagos
        .Select(p => p.DetallePagoId)
        .ToList();

                var pagosNuevos = orden.ListaDePagos?
                    .Where(p => p.DetallePagoId == Guid.Empty || !pagosOriginales.Contains(p.DetallePagoId))
                    .ToList();
                bool pagoAgregado = pagosNuevos != null && pagosNuevos.Any();

                // Solo guardar si realmente hay un pago nuevo
                if (pagoAgregado)
                {
                    context.Ordenes.Update(registroActual);
                    await context.SaveChangesAsync();
                    if (orden.Cancelada)
                    {
                        var consulta = context.Ordenes.AsQueryable();
                        var usercontodo2 = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
                        consulta = consulta.Where(x => x.InquilinoId == usercontodo2.Inquilino.InquilinoId);
                        var cotX = context.Ordenes.Where(x => x.OrdenId == idCotizacion).FirstOrDefault();
                        cotX.ServicioAutomatico = false;
                        await context.SaveChangesAsync();
                        var maxFolio = await consulta.OrderByDescending(x => x.FolioCotizacion).FirstOrDefaultAsync();
                        cotX.FolioCotizacion = maxFolio.FolioCotizacion + 1;
                        cotX.ServicioAutomatico = true;
                        await context.SaveChangesAsync();
                        return Ok("Orden cancelada, se dio el folio a otra cotizacion y se abrio una nueva");
                    }
                    return Ok();
                }
            }
            else
            {
                var userResult = context.Users.FirstOrDefault(x => x.Id == HttpContext.User.Claims.ToList()[0].Value);
                if (userResult != null)
                {
                    orden.CreadoPorId = userResult.Id;
                }
                if (orden.FolioCotizacion == 0)
                {
                    var siguiente = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
                    if (siguiente == null)
                        return BadRequest("No está configurado el folio de cotizaciones (Conceptos)");

                    orden.FolioCotizacion = siguiente.Value;
                }
                // The copy loaded above gives way to the one sent, which is saved whole.
                context.Entry(registroActual).State = EntityState.Detached;
                context.ChangeTracker.TrackGraph(orden, node =>
                {
                    if (node.Entry.IsKeySet)
                    {
                        node.Entry.State = EntityState.Modified;
                    }
                    else
                    {
                        node.Entry.State = ObtenerEstadoParaGrafoDesadjuntado(node.Entry);
                    }
                });
                context.Ordenes.Update(orden);
                // A stale copy (another save came first, RowVersion) gets 409, which the quote wizard answers with its conflict dialog.
                try { await context.SaveChangesAsync(); }
                catch (DbUpdateConcurrencyException) { return Conflict("Otra persona guardó esta cotización mientras la editabas."); }
                return Ok();
            }

            return Ok();
        }

        /// <summary>
        /// Copia una cotización existente: cancela el original y crea una nueva
        /// con los mismos datos (sin pagos ni facturas), tomando el siguiente
        /// folio configurado por empresa.
        /// </summary>
        [Route("CopiarCotizacion")]
        [HttpPost]
        public async Task<ActionResult<string>> PostCopiarCotizacion(Orden orden)
        {
            var bufferId = orden.OrdenId;

            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var fuente = await context.Ordenes.FirstOrDefaultAsync(x => x.OrdenId == bufferId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
            if (fuente == null)
            {
                return NotFound("La cotización original no existe en esta empresa");
            }

            if (fuente.Cancelada)
            {
                return BadRequest("La cotización original ya está cancelada.");
            }

            if (fuente.Aceptada)
            {
                return BadRequest("La orden ya fue aceptada; usa Regresar a Cotización o Copiar Orden a Cotización.");
            }

            var tieneFactura = fuente.FacturaId.HasValue
                || await context.FacturaOrden.AnyAsync(f => f.OrdenId == fuente.OrdenId && f.Comentarios == null);
            if (tieneFactura)
            {
                return BadRequest("La cotización original tiene factura timbrada; no se puede cancelar por copia.");
            }

            var numeroPagos = await context.DetallePago.CountAsync(d => d.OrdenId == fuente.OrdenId);
            if (numeroPagos > 0)
            {
                return BadRequest($"La cotización original tiene {numeroPagos} pago(s) registrado(s); no se puede cancelar por copia.");
            }

            var contratos = await context.ContratoOrden.AnyAsync(c => c.OrdenId == fuente.OrdenId);
            if (contratos)
            {
                return BadRequest("La cotización original tiene contratos conciliados; no se puede cancelar por copia.");
            }

            // Datos del usuario que crea la copia
            orden.InquilinoId = usercontodo.Inquilino.InquilinoId;
            orden.CreadoPorId = user.Id;

            // Siguiente folio observando Conceptos del SAT
            var siguiente = await folios.SiguienteDesdeConceptoAsync(orden.InquilinoId, TipoDeConcepto.FolioCotizaciones);
            if (siguiente == null)
            {
                return BadRequest("No está configurado el folio de cotizaciones (Conceptos)");
            }
            orden.FolioCotizacion = siguiente.Value;

            // Cliente model
            orden.ClienteId = orden.Cliente.ClienteId;
            orden.Cliente = null;

            // Resto de identificadores (pueden venir como objetos de navegación)
            if (orden.Direccion != null)
            {
                orden.DireccionId = orden.Direccion.DireccionId;
                orden.Direccion = null;
            }

            if (orden.Contacto != null)
            {
                orden.ContactoId = orden.Contacto.ContactoId;
                orden.Contacto = null;
            }

            if (orden.Comprador != null)
            {
                orden.CompradorId = orden.Comprador.ContactoId;
                orden.Comprador = null;
            }

            orden.MetododePagoId = orden.MetododePago.MetododePagoId;
            orden.MetododePago = null;

            // Copiar el carrito con un identificador nuevo
            var carrito = new Carrito()
            {
                CarritoId = Guid.NewGuid(),
                Articulos = new List<ArticuloCarrito>(),
                TiempoDeVidaEnSegundos = 100,
                UltimoAcceso = DateTime.Now
            };

            var articulosCopia = new List<ArticuloCarrito>();

            foreach (var articuloOriginal in orden.Carrito.Articulos)
            {
                var articuloCopia = new ArticuloCarrito()
                {
                    ArticuloCarritoId = Guid.NewGuid(),
                    ProductoId = articuloOriginal.Producto.ProductoId,
                    Producto = articuloOriginal.Producto,
                    Cantidad = articuloOriginal.Cantidad,
                    PrecioSinImpuestos = articuloOriginal.PrecioSinImpuestos,
                    PrecioConImpuestos = articuloOriginal.PrecioConImpuestos,
                    VerPrecioConImpuestos = articuloOriginal.VerPrecioConImpuestos,
                    Carrito = carrito
                };
                articulosCopia.Add(articuloCopia);
            }

            foreach (var ac in articulosCopia)
            {
                ac.ProductoId = ac.ProductoId;
                ac.Producto = null;
                context.ArticuloCarritos.Add(ac);
                context.SaveChanges();
            }

            orden.Carrito = carrito;

            // Estado de cumplimiento y compra en su valor inicial.
            orden.EstadoCumplimiento = EstadoCumplimientoOrden.NoIniciada;
            orden.EstadoCompra = EstadoCompraOrden.NoIniciada;

            // Limpiar fechas de cumplimiento heredadas de ser el mismo pedido
            orden.FechaEntrega = null;
            orden.FechaEnvio = null;
            orden.FechaEntregaReal = null;
            orden.FechaConfirmacionProveedor = null;
            orden.FechaRecepcionCompleta = null;
            orden.RowVersion = null;

            // Limpiar colecciones heredadas de ser el mismo pedido.
            orden.ReservasInventario = new List<ReservaInventarioOrden>();
            orden.Envios = new List<EnvioOrden>();
            orden.Eventos = new List<EventoOrden>();
            orden.EventosCompra = new List<EventoCompraOrden>();

            // Crear la orden nueva
            orden.OrdenId = Guid.NewGuid();
            context.Add(orden);
            context.SaveChanges();

            // Se genera la cancelación hasta que la nueva orden ya quedó almacenada
            fuente.Cancelada = true;
            await context.SaveChangesAsync();

            await SincronizarOrdenContabilidad(fuente.InquilinoId, fuente.OrdenId);

            return orden.OrdenId.ToString();
        }

        // Copia repetida: se compila CancelarOrden de OrdenController.CancelarOrden.cs (PUT, la ruta que llama el cliente)
#if false
        /// <summary>
        /// Marca la orden como cancelada para revisión administrativa.
        /// </summary>
        [Route("CancelarOrden")]
        [HttpPut]
        public async Task<ActionResult> PutCancelarOrden(CancelarOrdenDTO dto)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var orden = await context.Ordenes
                .Include(x => x.ListaDePagos)
                .Include(x => x.Contratos)
                .FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (orden == null)
            {
                return NotFound("La orden no existe en esta empresa");
            }

            if (orden.Cancelada)
            {
                return Ok();
            }

            if (orden.FacturaId.HasValue)
            {
                return BadRequest("No se puede cancelar una orden con factura timbrada.");
            }

            var ordenId = orden.OrdenId;
            var numeroPagos = await context.DetallePago.CountAsync(d => d.OrdenId == ordenId);
            if (numeroPagos > 0)
            {
                return BadRequest($"Esta orden tiene {numeroPagos} pago(s) registrado(s); no se puede cancelar.");
            }

            var tieneContratos = await context.ContratoOrden.AnyAsync(c => c.OrdenId == ordenId);
            if (tieneContratos)
            {
                return BadRequest("Esta orden tiene contratos conciliados; no se puede cancelar.");
            }

            orden.Cancelada = true;

            // Registrar la causa de la cancelación como comentario del vendedor en la cotización
            var motivo = dto.MotivoCancelacion?.Trim();
            if (!string.IsNullOrWhiteSpace(motivo))
            {
                var nuevoComentario = $"Orden cancelada: {motivo}";
                orden.ComentariosComprador = string.IsNullOrWhiteSpace(orden.ComentariosComprador)
                    ? nuevoComentario
                    : $"{orden.ComentariosComprador.TrimEnd()}\n{nuevoComentario}";
            }

            await context.SaveChangesAsync();
            await SincronizarOrdenContabilidad(orden.InquilinoId, orden.OrdenId);
            return Ok();
        }
#endif

        /// <summary>
        /// Regresa una orden a cotización: limpia el estado Aceptada y elimina
        /// los pagos registrados cuando la orden todavía no fue cancelada y no tiene
        /// facturas timbradas, en cuyo caso el usuario debe confirmar la operación.
        /// </summary>
        [Route("RegresarACotizacion")]
        [HttpPut]
        public async Task<ActionResult> PutRegresarACotizacion(RegresarACotizacionDTO dto)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
            {
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }

            var usercontodo = context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if (usercontodo?.Inquilino == null)
            {
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            var orden = await context.Ordenes
                .Include(x => x.ListaDePagos)
                .Include(x => x.Contratos)
                .FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == usercontodo.Inquilino.InquilinoId);

            if (orden == null)
            {
                return NotFound("La orden no existe en esta empresa");
            }

            var ordenId = orden.OrdenId;
            var numeroPagos = await context.DetallePago.CountAsync(d => d.OrdenId == ordenId);
            var tieneFactura = orden.FacturaId.HasValue
                || await context.FacturaOrden.AnyAsync(f => f.OrdenId == ordenId);

            // Solo se permite regresar cuando es Aceptada y NO tiene factura,
            // ya sea cotización contratada o cotización con pagos
            if (!orden.Aceptada || tieneFactura || orden.Cancelada)
            {
                return BadRequest("Esta orden no se puede regresar a cotización (requiere Aceptada, sin factura y sin cancelar).");
            }

            // Verificar si tiene pagos y sin confirmación
            if (numeroPagos > 0 && dto.Confirmar != true)
            {
                return Conflict(new
                {
                    mensaje = $"Esta orden tiene {numeroPagos} pago(s) registrado(s). Si regresas a cotización se eliminarán los pagos.",
                    requiereConfirmacion = true,
                    numeroPagos
                });
            }

            var pagosAEliminar = await context.DetallePago.Where(d => d.OrdenId == ordenId).ToListAsync();
            context.DetallePago.RemoveRange(pagosAEliminar);

            if (orden.Aceptada)
            {
                orden.Aceptada = false;
                orden.FechaAceptada = null;
            }

            orden.ListaDePagos.Clear();

            // Limpiar comentario específico del vendedor/comprador al regresar a cotización
            orden.ComentariosComprador = null;

            await context.SaveChangesAsync();
            await SincronizarOrdenContabilidad(orden.InquilinoId, orden.OrdenId);
            return Ok();
        }

        // Un nodo del grafo desadjuntado sin llave es nuevo: se inserta.
        private static EntityState ObtenerEstadoParaGrafoDesadjuntado(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entry)
            => EntityState.Added;
    }
}
