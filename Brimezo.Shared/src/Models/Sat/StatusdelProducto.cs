/*
 * Sale status of a product, computed from its publish and expiry dates.
 */
namespace Brimezo.Shared.Models.Sat
{
    public enum StatusdelProducto
    {
        EnVenta,
        Nuevo,
        PorVencer,
        Vencido
    }
}
