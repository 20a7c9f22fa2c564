/*
 * Cancels or edits an approved sales order for the signed-in user's tenant (Inquilino) and keeps
 * stock and accounting entries in line with the change. Both endpoints first resolve the user and
 * tenant outside any transaction. They then do all entity work inside
 * TransaccionResiliente.EjecutarAsync: loading the order scoped to that tenant, returning product
 * quantities to stock, staging Poliza entries, updating the matching OrdenesContraluz status and
 * removing TareaOrden rows. Only when the delegate reaches its NoContent result does the endpoint
 * call SincronizarOrdenContabilidad. Editing also swaps the order lines, rewrites branch stock
 * with raw SQL and queues background jobs for advance recalculation and OVP/OVS pending balances.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Services.Contabilidad;
using Brimezo.Server.Services.CuentasXCobrar;
using Brimezo.Server.Services.Inventarios;
using Brimezo.Server.Services.PagosCxC;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.DTOs.Pagos;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasContables;
using Brimezo.Shared.Models.CuentasXCobrar;
using Brimezo.Shared.Models.Facturacion;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
	public partial class OrdenController : Controller
	{
		/// <summary>
		/// Cancels an order only while it is Aprobada and has no invoice, payments or applied
		/// advances, recording the reason. All changes are saved with one SaveChangesAsync inside a
		/// Serializable transaction. Contabilidad sync runs afterwards.
		/// </summary>
		[HttpPut("cancelar")]
		public async Task<ActionResult> CancelarOrden(CancelarOrdenDTO dto)
		{
			// The reason is checked before any database access, so a blank or whitespace-only
			// reason costs no query.
			if (string.IsNullOrWhiteSpace(dto.MotivoCancelacion))
				return BadRequest("El motivo de cancelación es requerido");

			var user = await _userManager.GetUserAsync(HttpContext.User);
			if (user is null) return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");

			// The user is reloaded with Inquilino included because the tenant id scopes the order
			// lookup below.
			var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();
			if (usercontodo?.Inquilino is null)
				return BadRequest("Este usuario no pertenece a ninguna Empresa");

			var inquilinoId = usercontodo.Inquilino.InquilinoId;
			// Stays null unless the delegate reaches its final SaveChangesAsync. Every early
			// NotFound or BadRequest therefore skips the sync call after the transaction.
			Guid? ordenASincronizar = null;
			var ejecucion = await TransaccionResiliente.EjecutarAsync(context, IsolationLevel.Serializable, async transaction =>
			{
				// Filtering by InquilinoId as well as OrdenId makes an order id from another
				// tenant produce NotFound.
				var orden = await context.Ordenes
					.Include(x => x.Cliente)
					.Include(x => x.Productos)
					.ThenInclude(x => x.Producto)
					.FirstOrDefaultAsync(x => x.OrdenId == dto.OrdenId && x.InquilinoId == inquilinoId);
				if (orden is null)
					return (ActionResult)NotFound("No se encontró la orden");

				// Only approved orders can be cancelled. Any other state is rejected before
				// anything is changed.
				if (orden.Estado != OrdenEstados.Aprobada)
					return (ActionResult)BadRequest("Solo se pueden cancelar ordenes aprobadas");

				if (orden.FacturaId is not null)
					return (ActionResult)BadRequest("No se puede cancelar una orden que ya está facturada. Cancela la factura primero.");

				if (orden.Pagos.IsNotNullOrEmpy())
					return (ActionResult)BadRequest("No se puede cancelar una orden con pagos aplicados");

				if (orden.AnticiposAplicados.IsNotNullOrEmpy())
					return (ActionResult)BadRequest("No se puede cancelar una orden con anticipos aplicados");

				// Stock is handed back only for orders with contracts and products. Orders without
				// contracts leave InvActual untouched here.
				var tieneContratos = orden.Contratos.IsNotNullOrEmpy();
				var rebajaAplicada = tieneContratos && orden.Productos.IsNotNullOrEmpy();

				if (rebajaAplicada)
				{
					foreach (var op in orden.Productos!)
					{
						// Lines with zero or negative Cantidad are skipped. For example, a line of
						// 3 on an article with InvActual 10 brings it back to 13.
						if (op.Cantidad > 0)
						{
							op.Producto!.InvActual += op.Cantidad;
							context.Update(op.Producto);
						}
					}
				}

				// Editado and the modification user and date mark the order as changed by this
				// request. MotivoCancelacion keeps the reason that was validated above.
				orden.Estado = OrdenEstados.Cancelada;
				orden.UsuarioModificacionId = user.Id;
				orden.FechaModificacion = DateTime.Now;
				orden.Editado = true;
				orden.MotivoCancelacion = dto.MotivoCancelacion;
				context.Update(orden);

				// A CxC follow-up entry is added only when the client navigation was loaded. It
				// stores orden.Vencimiento as the amount and the client's EstadoCuenta as text.
				if (orden.Cliente is not null)
				{
					context.Add(new SeguimientoCxC
					{
						ClienteId = orden.ClienteId,
						InquilinoId = orden.InquilinoId,
						Fecha = DateTime.Now,
						Comentario = $"Se canceló la orden #{orden.OrdenId} por el monto de {orden.Vencimiento}",
						UsuarioId = user.Id,
						EstadoCuenta = orden.Cliente.EstadoCuenta.ToString()
					});
				}

				// The reversal poliza, the Contraluz status change and the task removal happen
				// only when the order has contracts and no Facturas row points to it.
				if (tieneContratos && !context.Facturas.Any(x => x.OrdenId == orden.OrdenId))
				{
					context.Add(new Bitacora(user.NombreCompleto, "Orden", $"Se canceló la orden #{orden.OrdenId} por el monto de {orden.Vencimiento}"));
					var configuraciones = context.Configuraciones.FirstOrDefault();
					// Without a configuration row no poliza is created, but the Contraluz and task
					// steps after this block still run.
					if (configuraciones is not null)
					{
						// The IVA and cancelled-orders accounts come from the Netos or Globales
						// set according to TipoPoliza. Any other TipoPoliza value adds neither.
						List<CuentaContable>? config = [];
						if (configuraciones.TipoPoliza == "Netos")
						{
							config.Add(configuraciones.Netos_CuentaContableIVA);
							config.Add(configuraciones.Netos_CuentaContableOrdenesCanceladas);
						}
						else if (configuraciones.TipoPoliza == "Globales")
						{
							config.Add(configuraciones.Globales_CuentaContableIVA);
							config.Add(configuraciones.Globales_CuentaContableOrdenesCanceladas);
						}

						// Each contract with a loaded Contrato adds its product and service sales
						// accounts, when set, to the list of accounts to resolve.
						foreach (var contrato in (orden.Contratos ?? []).Where(x => x.Contrato is not null))
						{
							if (contrato.Contrato!.CuentaContableVentasProductos is not null)
								config.Add(contrato.Contrato.CuentaContableVentasProductos);
							if (contrato.Contrato.CuentaContableVentasServicios is not null)
								config.Add(contrato.Contrato.CuentaContableVentasServicios);
						}

						// For example, two configuration accounts plus two distinct contract
						// accounts give 4 ids and the list is kept as it is. Any other count of
						// distinct ids replaces the list with CuentasContables rows loaded for
						// those ids.
						var configuracionesDistintas = config.Select(x => x.CuentaContableId).Distinct().ToList();
						if (configuracionesDistintas.Count != 4)
							config = await context.CuentasContables!.Where(x => configuracionesDistintas.Contains(x.CuentaContableId)).ToListAsync();
						// Keys come from the distinct id list, so Add never meets a duplicate key.
						// An id without a loaded row maps to null.
						var cuentasdelasConfiguraciones = new Dictionary<Guid?, CuentaContable?>();
						foreach (var cuenta in configuracionesDistintas)
						{
							var entidad = config!.FirstOrDefault(x => x.CuentaContableId == cuenta);
							cuentasdelasConfiguraciones.Add(cuenta, entidad);
						}

						decimal acumuladoParaIva = 0;
						decimal subtotal = 0;
						// The dictionary indexer throws KeyNotFoundException when the Netos sales
						// product or service account id is not among the collected keys. Those ids
						// must therefore appear in the list built above.
						var codigosPrefixV = cuentasdelasConfiguraciones[configuraciones.Netos_CuentaContableVentasProductosId]!.Codigo;
						var codigosPrefixS = cuentasdelasConfiguraciones[configuraciones.Netos_CuentaContableVentasServiciosId]!.Codigo;
						var mayorPadreV = cuentasdelasConfiguraciones[configuraciones.Netos_CuentaContableVentasProductosId]!.CuentaContableId;
						var mayorPadreS = cuentasdelasConfiguraciones[configuraciones.Netos_CuentaContableVentasServiciosId]!.CuentaContableId;

						// In Globales mode products and services share the income account, so
						// every contract groups under the same parent account.
						if (configuraciones.TipoPoliza == "Globales")
						{
							codigosPrefixV = codigosPrefixS = cuentasdelasConfiguraciones[configuraciones.Globales_CuentaContableIngresosPorProdyServId]!.Codigo;
							mayorPadreV = mayorPadreS = cuentasdelasConfiguraciones[configuraciones.Globales_CuentaContableIngresosPorProdyServId]!.CuentaContableId;
						}

						// Revertir acumuladores OVP/OVS igual que se acumularon al aprobar
						foreach (var op in orden.Productos!)
						{
							// Articles of type Producto count at full Cantidad × PrecioVenta.
							// Other articles are scaled by ProporcionFacturable as a percentage,
							// so 2 × 100 at 50 adds 100.
							if (op.Producto?.Tipo == ArticuloTipos.Producto)
								subtotal += op.Cantidad * op.PrecioVenta;
							else
								subtotal += op.Cantidad * op.PrecioVenta * (op.ProporcionFacturable / 100);
						}

						// Cost of sales uses the article's current Costo times the line quantity,
						// for Producto lines only.
						var costoVentas = orden.Productos!.Where(x => x.Producto!.Tipo == ArticuloTipos.Producto).Sum(x => x.Producto!.Costo * x.Cantidad);

						var contratosOrden = orden.Contratos ?? [];
						context.Add(
							new Poliza(GenerarPolizasDifeConCliente.GenerarPolizaOrdenCancelada(
								tpoliza: configuraciones.TipoPoliza,
								cuenta: configuraciones.TipoPoliza == "Globales" ? configuraciones.Globales_CuentaContableIngresosPorProdyServ! : configuraciones.Netos_CuentaContableVentasServicios!,
								ordencompra: orden.OrdenComprarFinal??string.Empty,
								detalles:
								[
									new DetallePoliza{
										// Every detail of this poliza goes on the Haber side.
										// Contracts are grouped by whether their product sales
										// account code starts with the products prefix. Each group
										// gets the sum over its contracts of (order gross − all
										// contract discounts) × Porcentaje / 100, rounded to 2.
										// For example, gross 1000, discounts 100 and two contracts
										// at 60% and 40% in one group give 900.
										Debe = 0,
										CuentaContableId = configuraciones.Netos_CuentaContableOrdenesCanceladas!.CuentaContableId,
										Haber = OrdenController.CalcularMontoFinal(orden),
										Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
										PolizaId = new Guid()
									},
									new DetallePoliza{
										Debe = 0,
										CuentaContableId = cuentasdelasConfiguraciones[configuraciones.TipoPoliza=="Globales"?configuraciones.Globales_CuentaContableIVAId:configuraciones.Netos_CuentaContableIVAId]!.CuentaContableId,
										Haber = OrdenController.CalcularIvaOrden(orden)+ acumuladoParaIva,
										Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
										PolizaId = new Guid()
									},
									// Cuentas OVP/OVS: se cancela el compromiso.
									new DetallePoliza{
										CuentaContableId = configuraciones.Netos_CuentaContableOrdenesVentasProductos!.CuentaContableId,
										Debe = 0,
										Haber = subtotal,
										Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
										PolizaId = new Guid()
									},
									new DetallePoliza{
										CuentaContableId = configuraciones.Netos_CuentaContableOrdenesVentasServicios!.CuentaContableId,
										Debe = 0,
										Haber = subtotal,
										Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
										PolizaId = new Guid()
									},
									.. contratosOrden
										.GroupBy(contrato => contrato.Contrato!.CuentaContableVentasProductos!.Codigo.StartsWith(codigosPrefixV) ? mayorPadreV : mayorPadreS)
										.Select(c => new DetallePoliza{
											CuentaContableId = c.Key!.Value,
											Debe = 0,
											Haber = Math.Round(c.Sum(z=> (orden.Productos!.Sum(z=> z.Cantidad * z.PrecioVenta) - contratosOrden.Sum(x => x.Descuento) ) * (z.Porcentaje / 100)), 2),
											Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
											PolizaId = new Guid()
										}),
									new DetallePoliza{
										Debe = 0,
										CuentaContableId = configuraciones.Netos_CuentaContableCosto!.CuentaContableId,
										Haber = costoVentas,
										Concepto = "Cancelación de Orden por " + orden.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
										PolizaId = new Guid()
									},
								]
							)));
					}
					// An OrdenesContraluz row with the same id as the order is flagged. Status
					// "creada" becomes "Ejecutada Erroneamente" and any other status becomes
					// "-Erronea".
					var ordenesContraluz = context.OrdenesContraluz.FirstOrDefault(x => x.OrdenContraluzId == orden.OrdenId);
					if (ordenesContraluz is not null)
					{
						ordenesContraluz.Status = ordenesContraluz.Status == "creada" ? "Ejecutada Erroneamente" : "-Erronea";
						context.Update(ordenesContraluz);
					}
					if (orden.TareasOrdenes.IsNotNullOrEmpy())
					{
						// Every TareaOrden row linked to this order is removed, not only the ones
						// loaded on the entity.
						var tareas = context.TareaOrden.Where(x => x.OrdenId == orden.OrdenId);
						context.RemoveRange(tareas);
					}
				}
				else if (orden.Estado == OrdenEstados.Facturada)
				{
					orden.Estado = OrdenEstados.Cancelada;
					context.Update(orden);
				}
				else
				{
					// In this branch the contract links are removed first and then the order
					// itself, so the row is deleted rather than kept with the Cancelada status set
					// above.
					context.Orden_Contratos.RemoveRange(context.Orden_Contratos.Where(x => x.OrdenId == orden.OrdenId));
					context.Ordenes.Remove(orden);
				}
				// One save persists the stock, order, follow-up, poliza, Contraluz and task
				// changes together.
				await context.SaveChangesAsync();
				ordenASincronizar = orden.OrdenId;
				return (ActionResult)NoContent();
			});
			// Sync runs only after the transactional work has completed with a saved order.
			if (ordenASincronizar.HasValue)
				await SincronizarOrdenContabilidad(usercontodo.Inquilino.InquilinoId, ordenASincronizar.Value);
			// Returns whatever the delegate produced: NotFound, a BadRequest message or NoContent.
			return ejecucion;
		}
		/// <summary>
		/// The leading slash makes this an absolute route that is not combined with the
		/// controller's route prefix. The body carries the full edited order, including navigations
		/// that are flattened to foreign keys below.
		/// </summary>
		[HttpPost("/EditarOrden")]
		public async Task<ActionResult> EditarOrden(Orden orden)
		{
			var user = await _userManager.GetUserAsync(HttpContext.User);
			if (user is null) return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
			var usercontodo = await context.Users.Where(x => x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefaultAsync();

			if (usercontodo?.Inquilino is null)
				return BadRequest("Este usuario no pertenece a ninguna Empresa");

			// The tenant always comes from the signed-in user, and every later lookup and query
			// filters on it.
			orden.InquilinoId = usercontodo.Inquilino.InquilinoId;
			// When the body omits CreadoPorId it is read from the stored order without tracking,
			// so the attached entity is not affected.
			if (string.IsNullOrEmpty(orden.CreadoPorId))
				orden.CreadoPorId = await context.Ordenes.AsNoTracking().Where(x => x.OrdenId == orden.OrdenId && x.InquilinoId == orden.InquilinoId).Select(x => x.CreadoPorId).FirstOrDefaultAsync();
			// Configuration problems abort the request before any entity is touched.
			var errorConfiguracion = await polizas.ErrorDeConfiguracionAsync(orden.InquilinoId);
			if (errorConfiguracion is not null)
				return BadRequest(errorConfiguracion);
			// Cliente is required; the null-forgiving access throws when it is absent. Nulling
			// each navigation after copying its id stops EF from treating the body's nested
			// objects as entities to insert or attach.
			orden.ClienteId = orden.Cliente!.ClienteId;
			orden.Cliente = null;
			// Opportunity validation sees the order after Cliente has been reduced to ClienteId.
			var error = await ValidarOportunidadAsync(orden);
			if (error is not null)
				return BadRequest(error);

			if (orden.Direccion is not null)
			{
				orden.DireccionId = orden.Direccion.DireccionId;
				orden.Direccion = null;
			}
			if (orden.Contacto is not null)
			{
				orden.ContactoId = orden.Contacto.ContactoId;
				orden.Contacto = null;
			}
			if (orden.Comprador is not null)
			{
				orden.CompradorId = orden.Comprador.ContactoId;
				orden.Comprador = null;
			}
			// MetododePago is required in the same way as Cliente.
			orden.MetododePagoId = orden.MetododePago!.MetododePagoId;
			orden.MetododePago = null;
			// Any contract on the body marks the order Conciliada. The request is rejected when a
			// ContratoOrden row already exists for that contract, whatever order it belongs to.
			if (orden.Contratos is { Count: > 0 })
			{
				orden.Conciliada = true;
				foreach (var item in orden.Contratos)
				{
					if (context.ContratoOrden.Any(x => x.ContratoId == item.Contrato!.ContratoId))
						return BadRequest($"El contrato: {item.Contrato!.Nombre} ya fue conciliado con esta orden");
				}
			}
			// IgnoreCycles keeps serialization from throwing on the order graph's back-references.
			// Read-only properties are left out of the JSON.
			var opciones = new JsonSerializerOptions { IgnoreReadOnlyProperties = true, ReferenceHandler = ReferenceHandler.IgnoreCycles };
			var solicitud = JsonSerializer.Serialize(orden, opciones);

			var respuesta = await TransaccionResiliente.EjecutarAsync(context, async transaction =>
			{
				// Stock-shortage tasks are collected here and created only after the save, through
				// the contabilidad service.
				List<Tarea>? listaTarea = [];
				Guid? idResponsabled = null;
				// Products with their articles, the client and the contracts are loaded, because
				// every step below reads them from this tracked instance.
				var ordenCompleta = await context.Ordenes
				.Include(x => x.Productos)
					.ThenInclude(x => x.Producto)
				.Include(x => x.Cliente)
				.Include(x => x.Contratos)
				.FirstOrDefaultAsync(x => x.OrdenId == orden.OrdenId && x.InquilinoId == orden.InquilinoId);

				if (ordenCompleta is null)
					return NotFound();

				// Invoiced orders, orders with payments and orders not in the Aprobada state are
				// all rejected before any change is staged.
				if (ordenCompleta.Facturas is { Count: > 0 })
					return BadRequest("Solo se pueden editar ordenes sin que ya esten facturadas");

				if (ordenCompleta.Pagos is { Count: > 0 })
					return BadRequest("Solo se pueden editar ordenes sin pagos aplicados");

				if (ordenCompleta.Estado != OrdenEstados.Aprobada)
					return BadRequest("Solo se pueden editar ordenes aprobadas");

				// The stored contract links are removed; the body's contracts are added back
				// further down.
				context.Orden_Contratos.RemoveRange(context.Orden_Contratos.Where(x => x.OrdenId == orden.OrdenId));

				var anticipoAjuste = false;
				var anticipoValidacion = false;
				// Both flags capture the state before editing. teniaContratos later decides
				// whether a cancellation poliza is written.
				var teniaContratos = ordenCompleta.Contratos is { Count: > 0 };
				var habiaProductos = ordenCompleta.Productos.IsNotNullOrEmpy();
				// All previous quantities go back to stock, with or without contracts. The new
				// lines are then validated and added as fresh rows.
				foreach (var producto in ordenCompleta.Productos!)
				{
					if (producto.Cantidad > 0)
					{
						producto.Producto!.InvActual += producto.Cantidad;
						context.Update(producto.Producto);
					}
				}

				// The advance percentage from the body is ignored in favour of the stored value.
				orden.ValorAnticipo = ordenCompleta.ValorAnticipo;
				// The old lines are kept for the OVP/OVS delta at the end, then the collection is
				// replaced by the body's lines.
				var productosPrevios = ordenCompleta.Productos;
				ordenCompleta.Productos = [];
				ordenCompleta.Productos = orden.Productos;
				// With advances applied, a higher Vencimiento queues a recalculation job. A lower
				// one is checked: VencimientoCXC 800, advance 20% of 1000 and a new Vencimiento of
				// 900 give 800 − 200 + 100 = 700, which is below 800, so a validation job is
				// queued.
				if (ordenCompleta.AnticiposAplicados is { Count: > 0 })
				{
					if (ordenCompleta.Vencimiento < orden.Vencimiento)
						anticipoAjuste = true;

					if (ordenCompleta.Vencimiento > orden.Vencimiento)
					{
						var cxctotal = ordenCompleta.VencimientoCXC
											- ((ordenCompleta.ValorAnticipo / 100) * ordenCompleta.Vencimiento) // Anticipo Aplicado
											+ (ordenCompleta.Vencimiento - orden.Vencimiento);

						if (cxctotal < ordenCompleta.VencimientoCXC)
							anticipoValidacion = true;
					}
				}
				else
					ordenCompleta.ValorAnticipo = orden.ValorAnticipo;
				// The previous client id is kept so a client change can refresh the new client's
				// overdue totals after saving.
				var clienteAnteriorId = ordenCompleta.ClienteId;
				ordenCompleta.ClienteId = orden.ClienteId;
				ordenCompleta.Ordencompra = orden.Ordencompra;
				ordenCompleta.Fecha = orden.Fecha;
				ordenCompleta.DireccionId = orden.DireccionId;
				ordenCompleta.ContactoId = orden.ContactoId;
				ordenCompleta.CompradorId = orden.CompradorId;
				ordenCompleta.OportunidadId = orden.OportunidadId;
				ordenCompleta.OportunidadTexto = orden.OportunidadTexto;
				ordenCompleta.Recurrente = orden.Recurrente;
				ordenCompleta.PrecioPublicoVigente = orden.PrecioPublicoVigente;
				ordenCompleta.Subtotal = orden.Subtotal;
				ordenCompleta.Iva = orden.Iva;
				ordenCompleta.Retenciones = orden.Retenciones;
				ordenCompleta.OtrosImpuestos = orden.OtrosImpuestos;
				ordenCompleta.Vencimiento = orden.Vencimiento;
				ordenCompleta.VencimientoCXC = orden.VencimientoCXC;
				ordenCompleta.Condiciones = orden.Condiciones;
				ordenCompleta.Conciliada = orden.Conciliada;
				ordenCompleta.MetododePagoId = orden.MetododePagoId;
				ordenCompleta.VigenciaOferta = orden.VigenciaOferta;
				ordenCompleta.UsuarioModificacionId = user.Id;
				ordenCompleta.FechaModificacion = DateTime.Now;
				ordenCompleta.Editado = true;
				context.Update(ordenCompleta);
				// The lookup reads the rows still stored in the database, which are the old lines,
				// mapped to their article's Costo. A new line reuses that cost when it carries an
				// old line's OrdenProductoId.
				var mappingProductosInv = context.ProductoOrden
											 .Where(x => x.OrdenId == ordenCompleta.OrdenId)
											 .Join(context.Articulos,
													   x => x.ProductoId,
													   y => y.ArticuloId,
													   (x, y) => new { x.OrdenProductoId, CostoPromedio = y.Costo })
											 .ToDictionary(item => item.OrdenProductoId, item => item.CostoPromedio);

				if (orden.Contratos.IsNotNullOrEmpy())
				{
					// Each contract from the body is linked to this order and inserted as a new
					// Orden_Contratos row.
					foreach (var ordencontrato in orden.Contratos!)
					{
						ordencontrato.OrdenId = orden.OrdenId;
						context.Add(ordencontrato);
					}
				}

				// One entry per body line, in the same order. The branch update below relies on
				// index i matching ordenCompleta.Productos, which is the same list.
				List<Guid> quitardesucursal = [];
				foreach (var o in orden.Productos!)
				{
					if (ordenCompleta.SucursalId is not null)
					{
						quitardesucursal.Add(o.ProductoId);
					}

					if (o.Cantidad > 0)
					{
						// The stock check applies only when the product already had a line on this
						// order and the body line's Key is an empty string.
						var existencia = context.ProductoOrden
													.Where(x => x.OrdenId == ordenCompleta.OrdenId)
													.Join(context.Articulos,
														  x => x.ProductoId,
														  p => p.ArticuloId,
														  (x, p) => new { ProductoOrden = x, Producto = p })
													.Where(x => x.Producto.ArticuloId == o.ProductoId)
													.Select(x => new { x.Producto.InvActual, x.ProductoOrden.Cantidad })
													.FirstOrDefault();

						if (existencia is not null && o.Key == string.Empty)
						{
							var existenciaActual = existencia.InvActual;
							existenciaActual -= o.Cantidad;
							// For example, InvActual 5 and Cantidad 8 give −3. The request is
							// rejected unless AceptarSinInventario is true, in which case a
							// shortage task is queued instead.
							if (existenciaActual < 0)
							{
								if (orden.AceptarSinInventario != true)
									return BadRequest("No puedes agregar tantos productos a la orden");
								listaTarea.Add(new Tarea
								{
									Titulo = "No hay existencias suficientes del producto: " + context.Articulos.FirstOrDefault(x => x.ArticuloId == o.ProductoId)!.Nombre,
									Descripcion = "La orden '" + ordenCompleta.OrdenId + "' no tiene existencias suficientes del producto '" + context.Articulos.FirstOrDefault(x => x.ArticuloId == o.ProductoId)!.Nombre + "'",
									FechaInicio = DateTime.Now.Date.Add(DateTime.Now.TimeOfDay),
									FechaFin = (DateTime.Now.Date.Add(DateTime.Now.TimeOfDay)).AddDays(1),
									UserId = user.Id,
									Estado = TareaEstado.Nueva,
									InquilinoId = orden.InquilinoId
								});
							}
						}
					}
					// CostoPromedio falls back to 0 when no old line matches. The id is reset
					// before the line is added as a new entity.
					o.OrdenId = orden.OrdenId;
					o.CostoPromedio = mappingProductosInv.TryGetValue(o.OrdenProductoId, out var costo) ? costo : 0;
					o.OrdenProductoId = new Guid();
					context.Add(o);
				}

				var query = string.Empty;
				var datos = new List<object>();
				// Builds one batch of UPDATE statements with paired placeholders: value {2i},
				// article {2i+1}, and the branch as the last placeholder {2n}. For two lines that
				// is {0} to {3}, with the branch at {4}. ExecuteSqlRawAsync sends the values as
				// parameters.
				if (ordenCompleta.SucursalId is not null && quitardesucursal is { Count: > 0 })
				{
					var mapping = context.SucursalProductos
							.Where(x => x.SucursalId == ordenCompleta.SucursalId && quitardesucursal.Contains(x.ArticuloId))
							.Join(context.Articulos,
									  x => x.ArticuloId,
									  y => y.ArticuloId,
									  (x, y) => new { y.ArticuloId, x.InvActual })
							.ToDictionary(item => item.ArticuloId, item => item.InvActual);

					for (var i = 0; i < quitardesucursal.Count; i++)
					{
						var productoid = quitardesucursal[i].ToString();
						// The new branch stock is the branch's InvActual minus the line quantity.
						// When the article has no branch row it becomes the negative quantity.
						var total = mapping.TryGetValue(quitardesucursal[i], out var total2) ? total2 - ordenCompleta.Productos[i].Cantidad : -ordenCompleta.Productos[i].Cantidad;
						query += "Update SucursalProductos Set InvActual = {" + (2 * i) + "} WHERE ArticuloId = {" + (2 * i + 1) + "} AND SucursalId = {" + (2 * quitardesucursal.Count) + "};";
						datos.Add(total);
						datos.Add(productoid);
					}
					datos.Add(ordenCompleta.SucursalId.Value);
					await context.Database.ExecuteSqlRawAsync(query, datos);
				}
				var provision = 0m;
				var costoTotal = 0m;
				// First throws when the tenant has no configuration row. ErrorDeConfiguracionAsync
				// ran earlier for the same tenant.
				var config = context.Configuraciones.First(x => x.InquilinoId == orden.InquilinoId);
				decimal acumuladoParaIva = 0;
				decimal subtotal = 0;
				// For each Producto line, stock comes from SucursalProductos when the branch's
				// ProductoSucursal row has a CuentaInventarioID, matched on ProductoSucursalId
				// equal to that value. Otherwise the article's own InvActual is used.
				var productosfiltradoV = ordenCompleta.Productos.Where(x => x.Producto!.Tipo == ArticuloTipos.Producto);
				var productosfiltradoVinv = productosfiltradoV.Select(v =>
				{
					var cuenta = context.ProductoSucursal
									.FirstOrDefault(p =>
										p.ArticuloId == v.ProductoId &&
										p.SucursalId == ordenCompleta.SucursalId
									)
									?.CuentaInventarioID;

					return new
					{
						InvActual = cuenta == null
							? v.Producto!.InvActual
							: context.SucursalProductos
								.Where(sp =>
									sp.ArticuloId == v.ProductoId &&
									sp.ProductoSucursalId == cuenta)
								.Select(sp => sp.InvActual)
								.FirstOrDefault(),
						Cantidad = v.Cantidad,
						Costo = v.Producto.Costo,
						ArticuloId = v.ProductoId
					};
				}).ToList();

				// Servicio lines get the same stock lookup, so they can add cost and provision
				// entries as well.
				var productosfiltradoS = ordenCompleta.Productos.Where(x => x.Producto!.Tipo == ArticuloTipos.Servicio);
				var productosfiltradoSinv = productosfiltradoS.Select(v =>
				{
					var cuenta = context.ProductoSucursal
									.FirstOrDefault(p =>
										p.ArticuloId == v.ProductoId &&
										p.SucursalId == ordenCompleta.SucursalId
									)
									?.CuentaInventarioID;

					return new
					{
						InvActual = cuenta == null
							? v.Producto!.InvActual
							: context.SucursalProductos
								.Where(sp =>
									sp.ArticuloId == v.ProductoId &&
									sp.ProductoSucursalId == cuenta)
								.Select(sp => sp.InvActual)
								.FirstOrDefault(),
						Cantidad = v.Cantidad,
						Costo = v.Producto.Costo,
						ArticuloId = v.ProductoId
					};
				}).ToList();

				// Articles flagged SinInventario are added with zero stock, taking the quantity of
				// the first matching line.
				var productosSinInv = context.Articulos.Where(x => x.SinInventario == true && ordenCompleta.Productos!.Select(x => x.ProductoId).Contains(x.ArticuloId)).Select(x => new
				{
					InvActual = 0,
					Cantidad = ordenCompleta.Productos!.FirstOrDefault(y => y.ProductoId == x.ArticuloId)!.Cantidad,
					Costo = x.Costo,
					ArticuloId = x.ArticuloId
				}).ToList();
				productosfiltradoVinv.AddRange(productosfiltradoSinv);
				productosfiltradoVinv.AddRange(productosSinInv);
				if (productosfiltradoVinv.IsNotNullOrEmpy())
				{
					// Calculo is the stock left after the line, or 0 when AceptarSinInventario is
					// true. With InvActual 5, Cantidad 8 and Costo 10, Calculo is −3: costoTotal
					// grows by 50, and the provision becomes 10 × (8 − 3) = 50, debited to the
					// provision account.
					var productos = productosfiltradoVinv.Select(x =>
					{
						var Calculo = 0;
						if (orden.AceptarSinInventario != true)
							Calculo = x.InvActual - x.Cantidad;

						if (Calculo >= 0)
							costoTotal += x.Costo * x.Cantidad;
						else
							costoTotal += x.Costo * x.InvActual;

						var provisionTemporal = (Calculo >= 0) ? x.Costo * x.Cantidad :
												(Calculo == x.InvActual) ? x.Costo * x.InvActual :
												x.Costo * (x.Cantidad + Calculo);

						if (provisionTemporal > 0)
							provision += provisionTemporal;

						// Enough stock, or accepted shortage with stock above zero, debits the
						// cost account for the full Costo × Cantidad. A zero-quantity line with no
						// stock yields null, and those nulls are removed afterwards.
						if (Calculo > 0 || (Calculo == 0 && x.InvActual > 0))
						{
							return new DetallePoliza
							{
								CuentaContableId = config.Netos_CuentaContableCosto!.CuentaContableId,
								Debe = Math.Abs(x.Costo * x.Cantidad),
								Haber = 0,
								Concepto = "Orden " + ordenCompleta.OrdenId + " a " + ordenCompleta.Cliente!.Nombre,
							};
						}
						else if (Calculo < 0 && (x.InvActual + Calculo) != 0)
						{
							return new DetallePoliza
							{
								CuentaContableId = config.Netos_CuentaProvisionId!.Value,
								Debe = Math.Abs(provisionTemporal),
								Haber = 0,
								Concepto = "Orden de Compra " + ordenCompleta.OrdenId + " a " + ordenCompleta.Cliente!.Nombre,
							};
						}
						else if (x.Cantidad == 0)
						{
							return null;
						}
						else
						{
							return new DetallePoliza
							{
								CuentaContableId = config.Netos_CuentaProvisionId!.Value,
								Debe = Math.Abs(provisionTemporal),
								Haber = 0,
								Concepto = "Orden de Compra " + ordenCompleta.OrdenId + " a " + ordenCompleta.Cliente!.Nombre,
							};
						}
					}).ToList();

					productos.RemoveAll(x => x is null);

					// Lines are merged by account and concept. Cost lines and provision lines use
					// different concept texts, so each account keeps one summed line.
					var mayorizarproductos = productos
					.GroupBy(x => new { x!.CuentaContableId, x.Concepto })
					.Select(g => new DetallePoliza
					{
						CuentaContableId = g.Key.CuentaContableId,
						Concepto = g.Key.Concepto,
						Debe = g.Sum(x => x!.Debe),
						Haber = g.Sum(x => x!.Haber),
					})
					.ToList();

					context.Add(new Poliza(GenerarPolizasDifeConCliente.GenerarPolizaProvision(
						tpoliza: config.TipoPoliza,
						cuenta: config.TipoPoliza == "Globales" ? config.Globales_CuentaContableIngresosPorProdyServ! : config.Netos_CuentaContableVentasServicios!,
						descripcion: "Orden " + ordenCompleta.OrdenId + " a " + ordenCompleta.Cliente!.Nombre,
						orden: ordenCompleta.OrdenComprarFinal??string.Empty,
						detalles: mayorizarproductos
					)));
				}

				var mayorizarOVP = false;
				var mayorizarOVS = false;
				var tieneContratos = ordenCompleta.Contratos is { Count: > 0 };
				// This validation runs after stock and polizas have been staged but before
				// SaveChangesAsync, so a BadRequest here saves nothing in this call.
				var productosError = Calculos.ValidarProductosEnOrden(ordenCompleta.Productos);
				if (productosError is not null)
					return BadRequest(productosError);

				// The sales poliza is built only for orders dated today that have contracts.
				if (ordenCompleta.Fecha.Date == DateTime.Now.Date && tieneContratos)
				{
					foreach (var pd in ordenCompleta.Productos!)
					{
						if (pd.Producto!.Tipo == ArticuloTipos.Producto)
							subtotal += pd.Cantidad * pd.PrecioVenta;
						else
							subtotal += pd.Cantidad * pd.PrecioVenta * (pd.ProporcionFacturable / 100);
					}

					var productosfiltrado = ordenCompleta.Productos!.Where(x => x.Producto!.Tipo == ArticuloTipos.Producto).Any();
					var serviciosfiltrado = ordenCompleta.Productos!.Where(x => x.Producto!.Tipo == ArticuloTipos.Servicio).Any();

					// CxC and IVA go to Debe, sales go to Haber with subtotal rounded to 2, and
					// the accumulated provision is debited. Contract groups use the same (gross −
					// discounts) × Porcentaje formula as the cancellation.
					var poliza = new Poliza(GenerarPolizasDifeConCliente.GenerarPolizaOrdenVentas(
						tpoliza: config.TipoPoliza,
						cuenta: config.TipoPoliza == "Globales" ? config.Globales_CuentaContableIngresosPorProdyServ! : config.Netos_CuentaContableVentasServicios!,
						orden: ordenCompleta.OrdenComprarFinal??string.Empty,
						detalles:
						[
							new DetallePoliza{
								Debe = CalcularMontoFinal(orden),
								CuentaContableId = config.Netos_CuentaContableCxCId!.Value,
								Haber = 0,
								Concepto = "Orden de Venta # " + orden.OrdenComprarFinal + " por " + ordenCompleta.Cliente!.Nombre,
							},
							new DetallePoliza{
								Debe = CalcularIvaOrden(orden)+ acumuladoParaIva,
								CuentaContableId = config.Netos_CuentaContableIVAId!.Value,
								Haber = 0,
								Concepto = "Orden de Venta # "+ orden.OrdenComprarFinal +" por " + ordenCompleta.Cliente!.Nombre,
							},
							new DetallePoliza{
								CuentaContableId = config.Netos_CuentaContableVentasProductosId!.Value,
								Debe = 0,
								Haber = Math.Round(subtotal,2),
								Concepto = "Orden de Venta # "+ orden.OrdenComprarFinal +" por " + ordenCompleta.Cliente!.Nombre,
							},
							new DetallePoliza{
								CuentaContableId = config.Netos_CuentaContableVentasServiciosId!.Value,
								Debe = 0,
								Haber = Math.Round(subtotal,2),
								Concepto = "Orden de Venta # "+ orden.OrdenComprarFinal +" por " + ordenCompleta.Cliente!.Nombre,
							},
							.. ordenCompleta.Contratos!
									.GroupBy(contrato => config.TipoPoliza == "Globales" ? config.Globales_CuentaContableIngresosPorProdyServId :
											(contrato.Contrato!.CuentaContableVentasProductos!.Codigo.StartsWith(config.Netos_CuentaContableVentasProductos!.Codigo)
											? config.Netos_CuentaContableVentasProductosId : config.Netos_CuentaContableVentasServiciosId))
									.Select(c => new DetallePoliza
									{
										CuentaContableId = c.Key!.Value!,
										Debe = 0,
										Haber = Math.Round(c.Sum(z=> (ordenCompleta.Productos!.Sum(z=> z.Cantidad * z.PrecioVenta) - ordenCompleta.Contratos!.Sum(x => x.Descuento)) * (z.Porcentaje / 100)), 2),
										Concepto = "Orden de Venta # "+ orden.OrdenComprarFinal +" por " + ordenCompleta.Cliente!.Nombre,
									}),
							new DetallePoliza{
								Debe = Math.Abs(provision),
								CuentaContableId = config.Netos_CuentaProvisionId!.Value,
								Haber = 0,
								Concepto = "Provisión de la venta relacionada en la orden " + orden.OrdenComprarFinal,
							},
						]
					));
					// The customer decides which extra sales account line is appended before the
					// poliza is staged.
					var customer = context.Clientes.FirstOrDefault(x => x.ClienteId == ordenCompleta.ClienteId);
					// Acumular cuentas puente OVP/OVS (compromiso no facturado). Se respeta la bandera
					// Vigente del contrato.
					mayorizarOVP = ordenCompleta.Productos!.Any(x => x.Producto!.Tipo == ArticuloTipos.Producto);
					mayorizarOVS = ordenCompleta.Productos.Any(x => x.Producto!.Tipo == ArticuloTipos.Servicio);
					// The full Contrato rows are loaded to read Vigente and the bridge account
					// ids.
					var contratosMayorizacion = ordenCompleta.Contratos.IsNotNullOrEmpy()
						? await context.Contratos!
							.Where(x => ordenCompleta.Contratos!.Select(oc => oc.ContratoId).Contains(x.ContratoId))
							.ToListAsync()
						: [];

					// Any current contract without the needed bridge account rejects the whole
					// edit.
					if (mayorizarOVP && contratosMayorizacion.Any(x => x.Vigente && x.CuentaContablePuenteOVPId is null))
						return BadRequest("Asigne la cuenta puente OVP en los contratos antes de mayorizar ventas de productos.");
					if (mayorizarOVS && contratosMayorizacion.Any(x => x.Vigente && x.CuentaContablePuenteOVSId is null))
						return BadRequest("Asigne la cuenta puente OVS en los contratos antes de mayorizar ventas de servicios.");

					// Each current contract debits its OVP bridge account with (Producto gross −
					// all contract discounts) × Porcentaje, rounded to 2. For example, 1000 − 50
					// at 40% gives 380.
					if (mayorizarOVP)
						poliza.Detalles!.AddRange(contratosMayorizacion
							.Where(x => x.Vigente && x.CuentaContablePuenteOVPId is not null)
							.Select(c =>
							{
								var orderContrato = ordenCompleta.Contratos!.First(x => x.ContratoId == c.ContratoId);
								var porcentaje = orderContrato!.Porcentaje / 100;
								var montoTotal = Math.Round(
									(ordenCompleta.Productos!.Where(x => x.Producto!.Tipo == ArticuloTipos.Producto).Sum(x => x.Cantidad * x.PrecioVenta)
										- ordenCompleta.Contratos!.Sum(x => x.Descuento)) * porcentaje
								, 2);
								return new DetallePoliza
								{
									CuentaContableId = c.CuentaContablePuenteOVPId!.Value,
									Debe = montoTotal,
									Haber = 0,
									Concepto = "Orden de Venta # " + orden.OrdenComprarFinal + " por " + ordenCompleta.Cliente!.Nombre,
								};
							}));

					// OVS works the same way but sums only Servicio lines.
					if (mayorizarOVS)
						poliza.Detalles!.AddRange(contratosMayorizacion
							.Where(x => x.Vigente && x.CuentaContablePuenteOVSId is not null)
							.Select(c =>
							{
								var orderContrato = ordenCompleta.Contratos!.First(x => x.ContratoId == c.ContratoId);
								var porcentaje = orderContrato!.Porcentaje / 100;
								var montoTotal = Math.Round(
									(ordenCompleta.Productos!.Where(x => x.Producto!.Tipo == ArticuloTipos.Servicio).Sum(x => x.Cantidad * x.PrecioVenta)
										- ordenCompleta.Contratos!.Sum(x => x.Descuento)) * porcentaje
								, 2);
								return new DetallePoliza
								{
									CuentaContableId = c.CuentaContablePuenteOVSId!.Value,
									Debe = montoTotal,
									Haber = 0,
									Concepto = "Orden de Venta # " + orden.OrdenComprarFinal + " por " + ordenCompleta.Cliente!.Nombre,
								};
							}));

					// The poliza is staged exactly once: directly when there is no customer or no
					// products or services, otherwise after the customer's sales or services Haber
					// line is appended (products take precedence).
					if (customer is null)
						context.Add(poliza);
					else if (productosfiltrado) poliza.Detalles.Add(new DetallePoliza
					{
						Debe = 0,
						CuentaContableId = customer.CuentaContableVentas!.CuentaContableId,
						Haber = Math.Round(subtotal, 2),
						Concepto = "Orden de Venta # " + orden.OrdenComprarFinal + " por " + ordenCompleta.Cliente!.Nombre,
					});
					else if (serviciosfiltrado) poliza.Detalles.Add(new DetallePoliza
					{
						Debe = 0,
						CuentaContableId = customer.CuentaContableServicios!.CuentaContableId,
						Haber = Math.Round(subtotal, 2),
						Concepto = "Orden de Venta # " + orden.OrdenComprarFinal + " por " + ordenCompleta.Cliente!.Nombre,
					});
					else context.Add(poliza);
					if (customer is not null && (productosfiltrado || serviciosfiltrado))
						context.Add(poliza);
				}
				// The same Contraluz status rule as in cancellation is applied.
				var ordenesContraluz = context.OrdenesContraluz.FirstOrDefault(x => x.OrdenContraluzId == orden.OrdenId);
				if (ordenesContraluz is not null)
				{
					ordenesContraluz.Status = ordenesContraluz.Status == "creada" ? "Ejecutada Erroneamente" : "-Erronea";
					context.Update(ordenesContraluz);
				}
				// When the order had no contracts before the edit, a cancellation-style poliza is
				// staged with the amounts and IVA on Debe, sales on Haber and the computed
				// costoTotal credited to cost.
				if (!teniaContratos)
					context.Add(new Poliza(GenerarPolizasDifeConCliente.GenerarPolizaOrdenCancelada(
						tpoliza: config.TipoPoliza,
						cuenta: config.TipoPoliza == "Globales" ? config.Globales_CuentaContableIngresosPorProdyServ! : config.Netos_CuentaContableVentasServicios!,
						ordencompra: orden.OrdenComprarFinal??string.Empty,
						detalles:
						[
							new DetallePoliza{
								Debe = CalcularMontoFinal(orden),
								CuentaContableId = config.Netos_CuentaContableOrdenesCanceladas!.CuentaContableId,
								Haber = 0,
								Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
							},
							new DetallePoliza{
								Debe = CalcularIvaOrden(orden)+ acumuladoParaIva,
								CuentaContableId = config.TipoPoliza=="Globales"?config.Globales_CuentaContableIVAId!.Value: config.Netos_CuentaContableIVAId!.Value,
								Haber = 0,
								Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
							},
							new DetallePoliza{
								CuentaContableId = config.Netos_CuentaContableVentasProductosId!.Value,
								Debe = 0,
								Haber = Math.Round(subtotal,2),
								Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
							},
							new DetallePoliza{
								CuentaContableId = config.Netos_CuentaContableVentasServiciosId!.Value,
								Debe = 0,
								Haber = Math.Round(subtotal,2),
								Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
							},
							.. ordenCompleta.Contratos!
									.GroupBy(contrato => (config.TipoPoliza=="Globales"?config.Globales_CuentaContableIngresosPorProdyServId: contrato.Contrato!.CuentaContableVentasProductos!.Codigo.StartsWith(config.Netos_CuentaContableVentasProductos!.Codigo) ? config.Netos_CuentaContableVentasProductosId : config.Netos_CuentaContableVentasServiciosId))
									.Select(c => new DetallePoliza
									{
										CuentaContableId = c.Key!.Value,
										Debe = 0,
										Haber = Math.Round(c.Sum(z=> (ordenCompleta.Productos!.Sum(z=> z.Cantidad * z.PrecioVenta) - ordenCompleta.Contratos!.Sum(x => x.Descuento) ) * (z.Porcentaje / 100)), 2),
										Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
									}),
							new DetallePoliza{
								Debe = 0,
								CuentaContableId = config.Netos_CuentaContableCosto!.CuentaContableId,
								Haber = costoTotal,
								Concepto = "Cancelación de Orden por " + ordenCompleta.Cliente!.Nombre + ", Orden #" + orden.OrdenId,
							},
						]
					)));

				if (ordenCompleta.TareasOrdenes.IsNotNullOrEmpy())
				{
					var tareas = context.TareaOrden.Where(x => x.OrdenId == orden.OrdenId);
					context.RemoveRange(tareas);
				}

				// The raw SQL runs after the save so it copies the just-saved article InvActual
				// into every ProductoSucursales row of the tenant.
				await context.SaveChangesAsync();
				await context.Database.ExecuteSqlRawAsync("UPDATE ProductoSucursales SET InvActual = a.InvActual FROM ProductoSucursales p INNER JOIN Articulos a ON a.ArticuloId = p.ArticuloId WHERE a.InquilinoId = {0};", orden.InquilinoId);
				var operacionjob = "";
				// An increased total queues the advance recalculation, and the job's failure does
				// not stop the request. A reduced total that eats into the advance queues the
				// poliza validation job.
				if (anticipoAjuste)
				{
					operacionjob = "ajuste";
					await globBackgroundJob.EnqueueAsync(new AnticipoRecalculoCandidatoJob(orden.InquilinoId, ordenCompleta.ClienteId, ordenCompleta.OrdenId, true), detenerSiFalla: false);
				}
				if (anticipoValidacion)
				{
					operacionjob = "validacion";
					var jobId = await globBackgroundJob.EnqueueAsync(new AnticipoPolizaInvalida(ordenCompleta.OrdenId));
				}
				// Overdue and available totals are refreshed for the new client only when the
				// client changed.
				if (clienteAnteriorId != orden.ClienteId)
					await crm.TotalVencidoDispo(ordenCompleta.InquilinoId, ordenCompleta.ClienteId, false);

				// Shortage tasks gathered during the line loop are created in a single call, with
				// the order id in the description.
				if (listaTarea is { Count: > 0 })
					idResponsabled = await contabilidad.CrearTareasContabilidad(orden.InquilinoId, listaTarea, "No hay existencias suficientes del producto para la orden: " + ordenCompleta.OrdenId);

				// Reconciliar OVP/OVS: el saldo pendiente de cada contrato se reajusta al delta
				// del monto de los productos alcanzados.
				var contratosValidos = (ordenCompleta.Contratos ?? []).Where(x => x.Contrato is not null).ToList();
				// Only contracts with a loaded Contrato take part, and the ones whose order link
				// is not Vigente are skipped.
				if (contratosValidos.IsNotNullOrEmpy())
				{
					// Gross amounts are summed per article type for the new and previous lines.
					// The loop below visits every type present in either set.
					var productosNuevos = (ordenCompleta.Productos ?? [])
						.Where(x => x.Producto is not null)
						.GroupBy(x => x.Producto!.Tipo)
						.ToDictionary(
							g => g.Key,
							g => g.Sum(x => x.Cantidad * x.PrecioVenta));

					var productosAnteriores = (productosPrevios ?? [])
						.Where(x => x.Producto is not null)
						.GroupBy(x => x.Producto!.Tipo)
						.ToDictionary(
							g => g.Key,
							g => g.Sum(x => x.Cantidad * x.PrecioVenta));

					foreach (var contrato in contratosValidos)
					{
						var vigenciaNueva = contrato.Vigente;
						if (vigenciaNueva is not true)
							continue;

						foreach (var kvp in productosNuevos.Concat(productosAnteriores.Where(x => !productosNuevos.ContainsKey(x.Key))).ToList())
						{
							var tipo = kvp.Key;
							productosNuevos.TryGetValue(tipo, out var nuevo);
							productosAnteriores.TryGetValue(tipo, out var previo);
							// Types with no change are skipped. A type present only in the old
							// lines yields a negative delta.
							var delta = nuevo - previo;
							if (delta == 0)
								continue;

							var cuentaPuente = tipo == ArticuloTipos.Producto
								? contrato.Contrato!.CuentaContablePuenteOVPId
								: contrato.Contrato!.CuentaContablePuenteOVSId;

							if (cuentaPuente is null)
								continue;

							// El descuento de un contrato no recurrente se reparte por tipo en proporción
							// al monto de cada tipo; en los recurrentes no se descuenta nada.
							decimal aplicarDescuento;
							// For example, a non-recurrent contract at 50% with Descuento 100,
							// products rising from 1000 to 1100 and no other discount: montoBruto
							// 550 and totalSinDesc 1000 give a discount of 55. The net delta is
							// (100 − 55) × 0.5 = 22.5.
							if (!contrato.Contrato.Recurrente)
							{
								var productosFiltradora = tipo == ArticuloTipos.Producto
									? (ordenCompleta.Productos ?? []).Where(x => x.Producto?.Tipo == ArticuloTipos.Producto)
									: (ordenCompleta.Productos ?? []).Where(x => x.Producto?.Tipo == ArticuloTipos.Servicio);

								var montoBruto = productosFiltradora.Sum(x => x.Cantidad * x.PrecioVenta)
									* contrato.Porcentaje / 100;

								var totalSinDesc = (ordenCompleta.Productos ?? []).Sum(x => x.Cantidad * x.PrecioVenta)
									- (ordenCompleta.Contratos ?? []).Sum(x => x.Descuento);

								aplicarDescuento = totalSinDesc <= 0
									? 0
									: Math.Round(contrato.Descuento * (montoBruto / totalSinDesc), 2);
							}
							else
							{
								aplicarDescuento = 0;
							}

							// The added discount counts only when both its amount and its
							// percentage are non-zero.
							if (contrato.DescuentoAgregado != 0 && contrato.PorcentajeAplicadoDescuentoAgregado != 0)
								aplicarDescuento += contrato.DescuentoAgregado * contrato.PorcentajeAplicadoDescuentoAgregado / 100;

							var montoNetoDelta = Math.Round((delta - aplicarDescuento) * (contrato.Porcentaje / 100), 2);
							// One background job per contract and type carries the signed net
							// delta for its bridge account.
							await globBackgroundJob.EnqueueAsync(new OvpOvsPendienteService(
								context.CuentasOVP!,
								context.CuentasOVS!,
								tipo == ArticuloTipos.Producto,
								cuentaPuente.Value,
								ordenCompleta.OrdenId,
								contrato.ContratoId,
								montoNetoDelta));
						}
					}

					// The save is only needed when there were contracts to reconcile.
					await context.SaveChangesAsync();
				}

				// This endpoint commits the transaction explicitly before returning NoContent.
				await transaction.CommitAsync();
				return (ActionResult)NoContent();
			});
			// Any result other than NoContent is returned as it is, and Contabilidad sync runs
			// only after a successful edit.
			if (respuesta is not NoContentResult)
				return respuesta;
			await SincronizarOrdenContabilidad(orden.InquilinoId, orden.OrdenId);
			return NoContent();
		}
	}
}
