/*
 * Carries sales opportunities for a pipeline view, the quotes tied to an opportunity, and requests
 * to move an opportunity to another stage with an optional loss reason.
 */
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Shared.DTOs
{
    public class OportunidadPipelineDTO
    {
        public Guid OportunidadId { get; set; }

        public string Nombre { get; set; }

        public Guid ClienteId { get; set; }
        public string ClienteNombre { get; set; }

        public decimal ValorEstimado { get; set; }
        /// <summary>
        /// Probabilidad is a plain int; no range is enforced here.
        /// </summary>
        public int Probabilidad { get; set; }

        public EtapaOportunidad Etapa { get; set; }

        public DateTime? FechaCierreEstimada { get; set; }
        public DateTime? FechaCierreReal { get; set; }
        public string? MotivoPerdida { get; set; }

        public string PropietarioUserId { get; set; }
        public string PropietarioNombre { get; set; }

        public string? Notas { get; set; }
        /// <summary>
        /// CantidadCotizaciones and MontoCotizado are summary figures supplied by the producer, not
        /// computed from OportunidadCotizacionDTO rows here.
        /// </summary>
        public int CantidadCotizaciones { get; set; }
        public decimal MontoCotizado { get; set; }
    }

    public class OportunidadCotizacionDTO
    {
        public Guid OrdenId { get; set; }
        public int FolioCotizacion { get; set; }
        public int FolioOrden { get; set; }

        public DateTime? FechaCotizacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }

        /// <summary>
        /// Aceptada, Cancelada and EsBorrador are independent flags; nothing here stops more than
        /// one being true.
        /// </summary>
        public bool Aceptada { get; set; }
        public bool Cancelada { get; set; }
        public bool EsBorrador { get; set; }

        public decimal Total { get; set; }
    }

    public class CambiarEtapaOportunidadDTO
    {
        public Guid OportunidadId { get; set; }
        public EtapaOportunidad Etapa { get; set; }
        public string? MotivoPerdida { get; set; }
    }
}
