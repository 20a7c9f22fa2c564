/*
 * Kind of inventory movement: receipts, sales, transfers, adjustments, returns, opening balance
 * and installation exits.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum TipoDeOperacion
{
    RecepcionPorFactura,
    Venta,
    Traspaso,
    AjusteMerma,
    AjusteFaltante,
    AjusteSobrante,
    DevolucionCliente,
    DevolucionProveedor,
    SaldoInicial,
    SalidaInstalacion,
    TransparoDeBodega,
    EntradaDeBodega,
    EntradaSinOC,
    Consignacion,
    Muestra,
    Entrada = RecepcionPorFactura,
    RecepcionCompra = RecepcionPorFactura,
    Compra = RecepcionPorFactura,
    RECEPCION = RecepcionPorFactura,
    VENTA = Venta,
    VentaMenudeo = Venta,
    Merma = AjusteMerma,
    MERMA = AjusteMerma,
    Faltante = AjusteFaltante,
    AjusteSalida = AjusteFaltante,
    AJUSTE_NEGATIVO = AjusteFaltante,
    SALIDA_POR_AJUSTE = AjusteFaltante,
    Sobrante = AjusteSobrante,
    AjusteEntrada = AjusteSobrante,
    AJUSTE_POSITIVO = AjusteSobrante,
    ENTRADA_POR_AJUSTE = AjusteSobrante,
    Devolucion = DevolucionCliente,
    CompraDevolucion = DevolucionProveedor,
    SalidaDeProyecto = SalidaInstalacion
}
