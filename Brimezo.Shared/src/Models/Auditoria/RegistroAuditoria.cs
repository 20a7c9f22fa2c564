/*
 * One row of the change history that ApplicationDbContext writes on every save: who (user id,
 * email, name, tenant), what (entity, key, action and the changed values as JSON) and from which
 * request (HTTP method, route, trace id), stamped in UTC. The monitor lists them.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Auditoria
{
    public class RegistroAuditoria
    {
        [Key]
        public long RegistroAuditoriaId { get; set; }
        public DateTime FechaHora { get; set; }
        public string UserId { get; set; }
        public string? UsuarioEmail { get; set; }
        public string? UsuarioNombre { get; set; }
        public Guid? InquilinoId { get; set; }
        public string Entidad { get; set; }
        public string? ClaveRegistro { get; set; }
        public string Accion { get; set; }
        public string? MetodoHttp { get; set; }
        public string? Ruta { get; set; }
        public string? TraceId { get; set; }
        public string? Cambios { get; set; }
    }

    /// <summary>Último folio dado por inquilino y serie; la llave es (InquilinoId, Serie).</summary>
    public class FolioSecuencia
    {
        public Guid InquilinoId { get; set; }
        public string Serie { get; set; }
        public int UltimoFolio { get; set; }
    }

    /// <summary>Registro de auditoría anterior (tabla Auditoria).</summary>
    public class Auditable
    {
        [Key]
        public Guid AuditableId { get; set; }
        public Guid InquilinoId { get; set; }
        public DateTime Fecha { get; set; }
        public string UserId { get; set; }
        public string Descripcion { get; set; }
    }
}
