/*
 * Event in a purchase order's history, from issue through receipt, cancellation, returns, and
 * historical import.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum TipoEventoCompraOrden
{
    OrdenEmitida,
    ConfirmadaProveedor,
    MarcadaEnTransito,
    RecepcionParcial,
    RecepcionCompleta,
    Incidencia,
    Cancelada,
    RegresadaACotizacion,
    OrdenHistoricaIncorporada,
    DevolucionProveedor,
    DevolucionSinAjuste
}
