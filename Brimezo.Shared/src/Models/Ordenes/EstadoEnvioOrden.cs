/*
 * Shipment status; Preparando is 0, the default.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoEnvioOrden
{
    Preparando,
    EnTransito,
    Entregado,
    Incidencia,
    Cancelado
}
