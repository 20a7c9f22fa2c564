/*
 * Status of a received package; Pendiente is 0, ending Procesado or Rechazado.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum EstadoPaqueteRecibo
{
    Pendiente,
    Identificado,
    Procesado,
    Rechazado,
}
