/*
 * One recorded payment of a ServicioRecurrente for the year-month period given by Anio and Mes. It
 * has its own Monto, Moneda and FechaPago, so its amount and currency can differ from the
 * service's MontoEstimado and Moneda.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Models.Pendientes
{
    /// <summary>
    /// Un pago (período) de un <see cref="ServicioRecurrente"/>.
    /// El período identifica el año y mes en que aplica el pago (ej. agua Abr-2026).
    /// </summary>
    public class ServicioPago
    {
        [Key]
        public Guid ServicioPagoId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ServicioRecurrenteId { get; set; }
        public virtual ServicioRecurrente? ServicioRecurrente { get; set; }

        /// <summary>Año del período del pago.</summary>
        public int Anio { get; set; }
        /// <summary>Mes del período del pago (1-12).</summary>
        public int Mes { get; set; }

        public decimal Monto { get; set; }
        /// <summary>
        /// Nothing ties FechaPago to the Anio/Mes period, so the payment date can fall outside the
        /// period it pays.
        /// </summary>
        public DateTime FechaPago { get; set; }
        public string? Comentarios { get; set; }
        public string? RegistradoPorUserId { get; set; }
        /// <summary>Moneda del pago (MXN / USD / EUR / CAD / JPY).</summary>
        public string Moneda { get; set; }
    }
}
