/*
 * Carries one work order as a pipeline row: its tenant and company, optional customer and contact,
 * subject and state, the assigned user, and when and through which channel the last interaction
 * happened.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class OrdenTrabajoPipelineDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public int Folio { get; set; }

    public Guid InquilinoId { get; set; }
    public string EmpresaNombre { get; set; }

    public Guid? ClienteId { get; set; }
    public string? ClienteNombre { get; set; }

    public string? NombreContacto { get; set; }
    public string? TelefonoContacto { get; set; }

    public string Asunto { get; set; }
    public EstadoOrdenTrabajo Estado { get; set; }
    public bool Cancelada { get; set; }

    public string? AsignadoUserId { get; set; }
    public string? AsignadoNombre { get; set; }
    public string? AsignadoEmail { get; set; }

    public DateTime? FechaCreacion { get; set; }

    public DateTime? UltimaInteraccionFecha { get; set; }
    /// <summary>
    /// UltimoCanal is nullable, so a work order with no recorded interaction can leave both it and
    /// UltimaInteraccionFecha null.
    /// </summary>
    public CanalInteraccion? UltimoCanal { get; set; }
}
