/*
 * Invoicing state of an order, from created to error or success.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoFacturacion
{
    Creada,
    EnEspera,
    Facturando,
    ErrorFacturacion,
    Exitoso,
    Pendiente = EnEspera,
    SolicitudActiva = EnEspera,
    Activa = EnEspera,
    Procesando = Facturando,
    Error = ErrorFacturacion,
    Timbrada = Exitoso,
    Completado = Exitoso,
    Completada = Exitoso              
}
