/*
 * Financial state of a purchase, from awaiting receipt to paid.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoFinancieroCompra
{
    PendienteRecepcion,
    PendienteFactura,
    ConDiferencias,
    ListaParaPagar,
    ParcialmentePagada,
    Pagada,
    Cancelada,
    NoAplica,
    Devuelto
}
