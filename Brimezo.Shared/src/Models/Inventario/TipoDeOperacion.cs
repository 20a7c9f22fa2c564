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
    Muestra
}
