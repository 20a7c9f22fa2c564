/*
 * Shipments assembled from WhatsApp messages. EmbarqueAnalisis keeps what the reader extracted
 * from a selection of messages; EmbarqueRegistro is the confirmed shipment (unique per tenant and
 * OperacionId, Version changes on every save); EmbarqueVinculo links it to the messages with the
 * role each plays; EmbarqueAuditoria keeps the before/after of every confirmation.
 */
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Models.Ordenes
{
    public class EmbarqueAnalisis
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public string? UsuarioId { get; set; }
        public DateTime FechaUtc { get; set; }
        public string? SeleccionJson { get; set; }
        public string ExtraccionJson { get; set; } = string.Empty;
        public string? Modelo { get; set; }
        public string? VersionLector { get; set; }
        public Guid? GuiaInteraccionId { get; set; }
    }

    public class EmbarqueRegistro
    {
        public Guid Id { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OperacionId { get; set; }
        public string? OperacionHash { get; set; }
        public string? Instancia { get; set; }
        public string? ChatId { get; set; }
        public Guid AnalisisId { get; set; }
        public string? Tipo { get; set; }
        public string? Paqueteria { get; set; }
        public string? Proveedor { get; set; }
        public string? CodigoRastreo { get; set; }
        public string? NumeroGuia { get; set; }
        public EmbarqueEstado Estado { get; set; }
        public Guid Version { get; set; }
        public DateTime CreadoUtc { get; set; }
        public DateTime ModificadoUtc { get; set; }
        public string? RevisadoPor { get; set; }
    }

    public class EmbarqueVinculo
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid EmbarqueId { get; set; }
        public Guid InteraccionId { get; set; }
        public TipoArchivoEmbarque Rol { get; set; }
    }

    public class EmbarqueAuditoria
    {
        public Guid Id { get; set; }
        public Guid EmbarqueId { get; set; }
        public DateTime FechaUtc { get; set; }
        public string? UsuarioId { get; set; }
        public string? AnteriorJson { get; set; }
        public string? ConfirmadoJson { get; set; }
    }
}
