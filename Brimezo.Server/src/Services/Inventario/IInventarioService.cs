/*
 * Covers an order's inventory life and the stock reads around it. ReservarInventarioDesdeOrden
 * holds stock for an order and LiberarReservasOrden releases it. On completion,
 * RegistrarVentaDesdeReservas turns reservations into movements, or RegistrarVentaDesdeOrden
 * charges each detail line. ReversarVentaOrden undoes a sale. These sale calls report through
 * AplicarTransaccionResult, the same result type AplicarTransaccion returns. ObtenerExistencias
 * and SugerirLotesFIFO only read. Orders completed without enough stock are listed by
 * ObtenerOrdenesPendientesDeAplicar and discounted later by AplicarOrdenesPendientes.
 */
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Server.Services.Inventario;

/// <summary>
/// Quantities are decimal throughout, so a fractional amount such as 2.5 can be asked of
/// SugerirLotesFIFO. RegistrarVentaDesdeReservas returns a list, while RegistrarVentaDesdeOrden
/// returns a single AplicarTransaccionResult. Its cantidadesPorReserva maps reservation ids to
/// decimal quantities and defaults to null, so callers may omit it. RecalcularStock takes a
/// non-nullable Guid contenedorId, so only Guid.Empty can stand for the global case there.
/// ObtenerExistencias and SugerirLotesFIFO instead take a Guid? that accepts null.
/// </summary>
public interface IInventarioService
{
    /// <summary>
    /// Aplica la transaccion de inventario en las 8 tablas (trans, movimiento, stock,
    /// existencias y actualiza lotes/series). Idempotente y atomico. Todo dentro de
    /// la misma transaccion: si falla lote o serie, se revierte TODO.
    /// </summary>
    /// <param name="transaccion">No puede ser null. Ya debe traer los valores.</param>
    /// <param name="inquilinoId">Si es distinto de <see cref="Guid.Empty" />, se usa ese en vez de leerlo de transaccion.InquilinoId (el de la URL/sesión manda, nunca el del body).</param>
    /// <param name="usuarioId">Si es distinto de null, se usa ese en vez de transaccion.Usuario (el usuario de la sesión manda, nunca el del body).</param>
    Task<AplicarTransaccionResult> AplicarTransaccion(TransaccionArticulos transaccion, Guid inquilinoId, string usuarioId);

    /// <summary>
    /// Recalcula el stock de un producto+contenedor sumando los moventos
    /// 1=Entrada -1=Salida. Lo usa internamente AplicarTransaccion y
    /// tambien puede disparar el job de reconciliacion.
    /// <para>
    /// <b>MultiAlmacen</b>: para artículos con inventario individual por
    /// estación (llanta), el servidor siempre escribe el saldo en
    /// <c>Productos.Existencias</c> + el desglose completo en
    /// <c>Productos.ExistenciasPorContenedor</c> (el bucket de saldo cero no
    /// se guarda, ni si la clave se quedó en cero, ni si no compró nada
    /// jamás). <c>stock.Cantidad</c> en Firestore queda como total global (la
    /// suma), igual que ya hace el backfill de migración. Cualquier subir o
    /// bajar de stock por llanta pasa por AQUÍ — no debe nadie más tocar
    /// <c>Productos</c> por llanta.
    /// </para>
    /// <para>
    /// <paramref name="contenedorId" /> <c>null</c> o vacío = stock GLOBAL
    /// (artículos sin llanta): recalcular la suma de todos los contenedores y
    /// escribir solo <c>Productos.Existencias</c> — nunca tocar
    /// <c>ExistenciasPorContenedor</c>. Misma regla en
    /// <see cref="ObtenerExistencias" /> y
    /// <see cref="SugerirLotesFIFO" />: <c>null</c> = "todos, general", no
    /// "solo el bucket vacío".
    /// </para>
    /// </summary>
    Task RecalcularStock(Guid productoId, Guid contenedorId);

    /// <summary>
    /// Lectura ligera de existencias (desde Firestore, sin tocar SQL).
    /// - almacenId != null: regresa { almacenId, cantidad } del producto en ese almacen.
    /// - almacenId == null: regresa { almacenId, cantidad } por cada almacen donde
    ///   existe el producto (Guid.Empty = fuera de almacen).
    /// Si ese dato no existe (redis nunca se llego a correr, HTTP 400).
    /// </summary>
    Task<List<StockProducto>> ObtenerExistencias(Guid productoId, Guid? almacenId = null);

    /// <summary>
    /// Sugiere lotes siguiendo la Politica FIFO Optima: prefiere salir de
    /// los lotes mas recientes primero si solo alguno lo puede cumplir en
    /// la misma llanta, acordate no quieres mas de 1 lote sale en una venta.
    /// </summary>
    /// <param name="contenedorId">
    /// <c>null</c> = un solo bucket GLOBAL (<c>Guid.Empty</c>, la migración de
    /// ES BRIMEZO que todavía no reasigna ubicaciones): el desglose se lee
    /// desde <c>Productos.ExistenciasPorContenedor</c>, no desde el
    /// <c>StockProducto.ContenedorId</c> real (que siempre se conserva intacto,
    /// así después de capturar ubicación se reagrupa con los datos nuevos, sin
    /// perder nada). Si Firestore está caído, reconstruye el stock best-effort
    /// desde Postgres (<c>ObtenerStockLotes</c>/<c>ObtenerSeriesEstado</c>).
    /// <c>contenedorId</c> distinto de <c>null</c> filtra a esa sola llanta.
    /// Prendido o apagado el módulo de contenedores es IGUAL: este método solo
    /// entiende estaciones internas de la empresa, NUNCA Almacén (que tiene su
    /// propio FIFO — ver AlmacenCorazonService), así que pasar <c>null</c> SIEMPRE es
    /// válido, venga o no prendido el módulo.
    /// </param>
    Task<List<SugerenciaLoteSerial>> SugerirLotesFIFO(Guid productoId, decimal cantidad, Guid? contenedorId = null);

    /// <summary>
    /// Reserva el inventario de una orden en su estación, sin moverlo aún. Attach
    /// lo hace al terminar cada línea de detalle con producto+cantidad+lote/serie
    /// ya elegidos (vía AttachReservaPendiente).
    /// </summary>
    Task<ReservaOrdenResult> ReservarInventarioDesdeOrden(Guid ordenId, string usuarioId);

    /// <summary>
    /// Libera las reservas activas de una orden. Se llama desde SaveOrden solo al
    /// CAMBIAR el estado de la orden a Cancelada (no en cada guardado).
    /// </summary>
    Task LiberarReservasOrden(Guid ordenId);

    /// <summary>
    /// Convierte las reservas de una orden en un movimiento real de inventario (una por
    /// línea), dentro de la misma transacción SQL que marca la orden como Completada.
    /// </summary>
    Task<List<AplicarTransaccionResult>> RegistrarVentaDesdeReservas(Guid ordenId, Guid envioOrdenId, string usuarioId, IReadOnlyDictionary<Guid, decimal> cantidadesPorReserva = null);

    /// <summary>Descuenta el inventario de cada detalle de orden (una transacción por línea). Se llama al completar una orden.</summary>
    Task<AplicarTransaccionResult> RegistrarVentaDesdeOrden(Guid ordenId, string usuarioId);

    /// <summary>Reversa la venta de los artículos de una orden (al cancelarla). Las líneas sin producto o servicio se omiten.</summary>
    Task<AplicarTransaccionResult> ReversarVentaOrden(Guid ordenId, string usuarioId);

    /// <summary>
    /// Artículos que tocan a ALMACÉN y cuyo stock está en cero (todas sus
    /// unidades son existencia útil — vendibles). No buscamos qué puede
    /// absorber cada uno: ya no hay reglas — seleccionado y ajustado, a veces
    /// casa y a veces no. La co (sobrante a ArcoIris) se quitó junto con el
    /// resto de la capa de absorción.
    /// </summary>
    Task<List<FaltanteAlmacenDTO>> ObtenerFaltantesAlmacen(Guid inquilinoId);

    /// <summary>
    /// Órdenes con al menos un artículo a Almacén cuyo stock no alcanza para
    /// descontarles (de las que no se descontaron al completar). También
    /// reportamos la existencia con la que se quedan al descontarlas,
    /// consumiendo como siempre las sobrantes (co) antes que las útiles.
    /// </summary>
    Task<List<OrdenPendienteDTO>> ObtenerOrdenesPendientesDeAplicar(Guid inquilinoId);

    /// <summary>
    /// Descuenta órdenes ya completadas que no se descontaron porque no había
    /// stock, empezando con las que tienen menos artículos a Almacén (así
    /// queda más gente descontada). Al cerrar usa aceptarFaltantes: en ese
    /// instante ya no hay stock y una orden antigua también debe poder irse.
    /// </summary>
    Task<AplicarOrdenesPendientesResult> AplicarOrdenesPendientes(Guid inquilinoId, string usuarioId);
}
