/*
 * Work order status; Pendiente is 0, ending at Cerrada or Cancelada.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoOrdenTrabajo
{
    Pendiente,
    EnProceso,
    Terminada,
    Cerrada,
    Cancelada
}
