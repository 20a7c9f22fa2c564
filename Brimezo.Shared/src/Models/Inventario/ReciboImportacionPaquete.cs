/*
 * Holds one package of an import receipt. It can record the supplier detected in the invoice XML
 * and a purchase order, and, once confirmed, the inventory transaction it produced. Until then
 * TransaccionArticulosId stays null, and Estado starts as Pendiente on a new instance. Its own
 * Fotos list starts empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Inventario
{
    /// <summary>
    /// Un paquete individual dentro de un recibo de importación.
    /// Permite que un mismo CFDI (un XML) tenga múltiples paquetes, cada uno con sus propias fotos.
    /// Al confirmar, cada paquete se convierte en su propia TransaccionArticulos.
    /// </summary>
    public class ReciboImportacionPaquete
    {
        [Key]
        public Guid ReciboImportacionPaqueteId { get; set; }

        /// <summary>
        /// Non-nullable link to the parent receipt, so every package always carries a receipt id.
        /// </summary>
        public Guid ReciboImportacionId { get; set; }

        /// <summary>Número de paquete dentro del recibo (1, 2, 3...)</summary>
        public int Numero { get; set; }

        public string? Descripcion { get; set; }

        /// <summary>
        /// El proveedor detectado en el XML SAT. 
        /// </summary>
        public Guid? ProveedorClienteId { get; set; }

        /// <summary>
        /// La orden de compra asociada a este paquete.
        /// Puede implicar EntradaValeId si el usuario crea un vale maestro con todos los paquetes.
        /// </summary> 
        public Guid? OrdenId { get; set; }

        /// <summary>
        /// La TransaccionArticulos generada al confirmar este paquete.
        /// Null si el paquete está pendiente y aún no se ha confirmado.
        /// </summary>
        public Guid? TransaccionArticulosId { get; set; }

        /// <summary>Estado del paquete (se alimenta del estado del recibo al que pertenece)</summary>
        public EstadoPaqueteRecibo Estado { get; set; } = EstadoPaqueteRecibo.Pendiente;

        /// <summary>Fotos específicas de este paquete (tomadas físicamente)</summary>
        public virtual List<ReciboImportacionFoto> Fotos { get; set; } = new();
    }
}
