/*
 * One shipment of an Orden: carrier, service, tracking number and weight, with the lines that
 * left in it. Deleting the order deletes its shipments and their lines.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public class EnvioOrden
    {
        public Guid EnvioOrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid OrdenId { get; set; }
        public EstadoEnvioOrden Estado { get; set; }
        public string? Transportista { get; set; }
        public string? Servicio { get; set; }
        public string? NumeroGuia { get; set; }
        public decimal? Peso { get; set; }
        public string? Notas { get; set; }
        public Guid? ArchivoEtiquetaId { get; set; }
        public DateTime FechaCreacion { get; set; } = DateTime.Now;
        public DateTime? FechaEnvio { get; set; }
        public DateTime? FechaEntrega { get; set; }

        public virtual Orden? Orden { get; set; }
        public virtual List<EnvioOrdenLinea> Lineas { get; set; } = new();
    }
}
