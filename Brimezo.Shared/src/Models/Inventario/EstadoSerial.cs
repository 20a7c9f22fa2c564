/*
 * Status of a serial-tracked unit; Disponible is 0, the default.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum EstadoSerial
{
    Disponible,
    Reservado,
    Vendido,
    Bajacontable
}
