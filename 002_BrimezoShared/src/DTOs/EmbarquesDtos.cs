/*
 * Codes for shipments: status, carrier, label kind, package verification and attached file type.
 * None sets explicit values, so declaration order fixes each underlying number.
 */
namespace Brimezo.Shared.DTOs;

public enum EmbarqueEstado
{
    Borrador,
    EnTransito,
    Recibido,
    Cerrado
}

public enum ShippingCarrier
{
    Unknown,
    UPS,
    FedEx,
    DHL,
    USPS,
    Other,

    // Otros nombres de los mismos valores.
    Desconocida = Unknown
}

public enum ShippingLabelKind
{
    Unknown,
    ForwarderIntake,
    CarrierOriginal,

    // Otros nombres de los mismos valores.
    Desconocido = Unknown
}

public enum VerificacionPaquete
{
    PendienteRevision,
    Verificado,
    CorregidoAMano,

    // Otros nombres de los mismos valores.
    SinVerificar = PendienteRevision,
    Pendiente = PendienteRevision
}

public enum TipoArchivoEmbarque
{
    Guia,
    Etiqueta,
    Evidencia,
    Otro,

    // Otros nombres de los mismos valores.
    GuiaMadre = Guia,
    GuiaPrincipal = Guia,
    GuiaPdf = Guia,
    EtiquetaPaquete = Etiqueta
}
