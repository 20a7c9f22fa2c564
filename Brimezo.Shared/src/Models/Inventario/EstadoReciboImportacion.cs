/*
 * Import receipt review status, starting at Pendiente, which is 0.
 */
namespace Brimezo.Shared.Models.Inventario;

public enum EstadoReciboImportacion
{
    Pendiente,
    EnRevision,
    Procesado,
    Rechazado
}
