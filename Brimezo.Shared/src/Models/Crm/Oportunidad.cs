/*
 * Holds a sales opportunity for a client with its estimated value, probability, stage, expected
 * and actual close dates, loss reason, owner and an optional LeadId.
 */
using Brimezo.Shared.Models.ClienteModel;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Crm
{
    /// <summary>
    /// Negociacion comercial con un cliente. Vincula etapa de venta, monto
    /// estimado y, cuando exista, la cotizacion generada durante el intento.
    /// </summary>
    public class Oportunidad
    {
        [Key]
        public Guid OportunidadId { get; set; }
        public Guid InquilinoId { get; set; }

        public Guid ClienteId { get; set; }
        public virtual Cliente? Cliente { get; set; }

        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Nombre { get; set; }
        public decimal ValorEstimado { get; set; }
        /// <summary>
        /// Probabilidad is a plain int with no range check here, and this class does not weight
        /// ValorEstimado by it.
        /// </summary>
        public int Probabilidad { get; set; }
        public EtapaOportunidad Etapa { get; set; }
        public DateTime? FechaCierreEstimada { get; set; }
        /// <summary>
        /// Nullable, so an open opportunity can have no actual close date.
        /// </summary>
        public DateTime? FechaCierreReal { get; set; }
        public string? MotivoPerdida { get; set; }
        public string? Notas { get; set; }

        public string? PropietarioUserId { get; set; }
        public Guid? LeadId { get; set; }

        public DateTime FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
    }
}
