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
    Other
}

public enum ShippingLabelKind
{
    Unknown,
    ForwarderIntake,
    CarrierOriginal
}

public enum VerificacionPaquete
{
    PendienteRevision,
    Verificado,
    CorregidoAMano
}

public enum TipoArchivoEmbarque
{
    Guia,
    Etiqueta,
    Evidencia,
    Otro
}
