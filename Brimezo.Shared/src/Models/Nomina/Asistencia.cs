/*
 * Records one attendance row for an Empleado: entry and exit times, lunch in and out times, or a
 * date of absence. Each time is optional and has its own comment field. EstadodeAsistencia and
 * TipodeEntradasSalidas classify the row, and EmpleadoId is required.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public class Asistencia
    {
        public Guid AsistenciaId { get; set; }
        public Guid InquilinoId { get; set; }
        public DateTime? Entrada { get; set; }
        public DateTime? Salida { get; set; }
        public DateTime? EntradaComida { get; set; }
        public DateTime? SalidaComida { get; set; }
        public DateTime? FechaqueNoAsistio { get; set; }
        public string? ComentariosEntrada { get; set; }
        public string? ComentariosSalida { get; set; }
        public string? ComentariosEntradaComida { get; set; }
        public string? ComentariosSalidaComida { get; set; }
        public EstadodeAsistencia EstadodeAsistencia { get; set; }
        public TipodeEntradasSalidas TipodeEntradasSalidas { get; set; }
        public Guid EmpleadoId { get; set; }
        public Empleado Empleado { get; set; }
    }
}
