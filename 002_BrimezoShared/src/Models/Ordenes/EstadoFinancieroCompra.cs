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
    Devuelto,
    Pendiente = PendienteFactura,
    pendiente = PendienteFactura,
    SinRecepcion = PendienteRecepcion,
    AbiertaSinRecepcion = PendienteRecepcion,
    PorFacturar = PendienteFactura,
    RecibidaSinFactura = PendienteFactura,
    EnRevision = ConDiferencias,
    Conciliada = ListaParaPagar,
    FacturaConciliada = ListaParaPagar,
    Aprobada = ListaParaPagar,
    Aprobado = ListaParaPagar,
    Facturada = ListaParaPagar,
    facturada = ListaParaPagar,
    AbiertoPorPagar = ListaParaPagar,
    PagadaParcial = ParcialmentePagada,
    PagoParcial = ParcialmentePagada,
    Parcial = ParcialmentePagada,
    PorPagarParcial = ParcialmentePagada,
    Cerrada = Pagada,
    DevolucionSinAjuste = Devuelto,
    noAplica = NoAplica
}
