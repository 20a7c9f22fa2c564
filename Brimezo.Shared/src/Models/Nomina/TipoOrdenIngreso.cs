/*
 * Income order type by channel: dine-in, rooms, staff, delivery apps, and takeaway.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum TipoOrdenIngreso
    {
        Comedor,
        CuartoNormal,
        CuartoSI,
        Empleados,
        UberEats,
        Booking,
        ParaLlevar
    }
}
