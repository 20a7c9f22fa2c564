/*
 * Holds the monthly services list: each ServicioMesDTO row joins a recurring service template with
 * the payment recorded for that month, and RegistrarServicioPagoDTO carries what is needed to
 * record such a payment. The payment fields in a row are all nullable, so a month with no payment
 * is sent with them empty.
 */
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Shared.DTOs
{
    // Un renglón de la lista mensual de servicios: la plantilla (servicio recurrente) más lo
    // pagado en ese mes (si ya hay pago).
    public class ServicioMesDTO
    {
        public Guid ServicioRecurrenteId { get; set; }
        public string? Nombre { get; set; }
        public TipoServicioRecurrente Tipo { get; set; }
        public string? Proveedor { get; set; }
        public string? Referencia { get; set; }
        public int DiaLimitePago { get; set; }
        public decimal MontoEstimado { get; set; }
        public bool Activo { get; set; }
        public string? Notas { get; set; }
        public Guid? EmpleadoId { get; set; }
        public string? EmpleadoNombre { get; set; }

        // Lo del mes. ServicioPagoId == null significa "pendiente" (todavía no hay pago).
        public Guid? ServicioPagoId { get; set; }
        public decimal? MontoPagado { get; set; }
        public DateTime? FechaPago { get; set; }
        public string? PagoComentarios { get; set; }
    }

    // Para registrar un pago de un servicio. Comentarios es OPCIONAL.
    public class RegistrarServicioPagoDTO
    {
        public Guid ServicioRecurrenteId { get; set; }
        /// <summary>
        /// Anio and Mes name the month the payment counts for, kept apart from FechaPago, the day
        /// it was paid.
        /// </summary>
        public int Anio { get; set; }
        public int Mes { get; set; }
        public decimal Monto { get; set; }
        public DateTime FechaPago { get; set; }
        public string? Comentarios { get; set; }
    }
}
