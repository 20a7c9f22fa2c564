/*
 * Models the physical receipt of an imported shipment within a tenant: when and by whom it was
 * received, the carrier, the required tracking number, notes and its state. Each receipt owns a
 * list of packages and a list of photos, and both start empty. Bultos is a plain count that is not
 * tied to the number of Paquetes. A new receipt starts as Pendiente, and nothing here requires
 * MotivoRechazo to be filled when it is rejected.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    /// <summary>
    /// Representa un recibo físico asociado a un documento CFDI importado de SAT.
    /// </summary>
    public class ReciboImportacion
    {
        [Key]
        public Guid ReciboImportacionId { get; set; }

        /// <summary>
        /// Scopes the receipt to one tenant; Folio is numbered within this tenant.
        /// </summary>
        public Guid InquilinoId { get; set; }

        /// <summary>Folio autogenerado por tenant</summary>
        public int Folio { get; set; }

        /// <summary>Fecha en que el usuario registra el recibo (puede diferir del timbre del CFDI)</summary>
        public DateTime FechaRecepcion { get; set; }

        /// <summary>Usuario que recibe el paquete (auto del login)</summary>
        public string? UsuarioRecibeId { get; set; }

        /// <summary>Nombre del transportista, editable (RFC es Privacidad de datos del SAT)</summary>
        public string? Transportista { get; set; }

        /// <summary>Número de guía de transporte — puede leerse del CFDI con cartaporte o capturarse a mano</summary>
        [Required(ErrorMessage = "El número de guía es requerido")]
        public string NumeroGuia { get; set; } = null!;

        /// <summary>Número de bultos o paquetes</summary>
        public int Bultos { get; set; }

        /// <summary>Descripción resumida del contenido</summary>
        public string? Descripcion { get; set; }

        /// <summary>Observaciones libres del receptor</summary>
        public string? Comentarios { get; set; }

        /// <summary>Estado del recibo: Pendiente, Completado, Rechazado</summary>
        public EstadoReciboImportacion Estado { get; set; } = EstadoReciboImportacion.Pendiente;

        /// <summary>Justificación en caso de rechazo</summary>
        public string? MotivoRechazo { get; set; }

        /// <summary>Paquetes que componen este recibo (para más de un paquete)</summary>
        public virtual List<ReciboImportacionPaquete> Paquetes { get; set; } = new();

        /// <summary>Fotos adjuntas al recibo (comprobantes, carga, etc.)</summary>
        public virtual List<ReciboImportacionFoto> Fotos { get; set; } = new();
    }
}
