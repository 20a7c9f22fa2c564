/*
 * Kind of purchase discrepancy: quantity, unordered item, price, tax, amount, or damage.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum TipoDiferenciaCompra
{
    Faltante,
    Sobrante,
    ProductoNoOrdenado,
    DiferenciaPrecio,
    DiferenciaImpuesto,
    DiferenciaMonto,
    Danio,
    DiferenciaCantidad,
    Devolucion,
    Manual
}
