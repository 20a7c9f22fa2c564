/*
 * Carries the requests and views around work-order interactions: changing state, assigning a user,
 * logging an interaction, sending a WhatsApp message through a chosen account, listing accounts
 * and conversations, and returning attachments. The conversation and attachment types derive a
 * flag and a data URI from their stored fields on each read.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs;

public class CambiarEstadoOrdenTrabajoDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public EstadoOrdenTrabajo Estado { get; set; }
}

public class AsignarOrdenTrabajoDTO
{
    public Guid OrdenTrabajoId { get; set; }
    /// <summary>
    /// AsignadoUserId is nullable, so the same request shape can carry no user.
    /// </summary>
    public string? AsignadoUserId { get; set; }
}

public class NuevaInteraccionDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public CanalInteraccion Canal { get; set; }
    public DireccionInteraccion Direccion { get; set; }
    public string? Contenido { get; set; }
}

public class EnviarWhatsAppOrdenTrabajoDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public string CuentaKey { get; set; }

    public string Telefono { get; set; }
    public string? Mensaje { get; set; }
}

public class WhatsAppCuentaDTO
{
    public string Key { get; set; }
    public string Nombre { get; set; }
}

public class WhatsAppConversacionDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public int Folio { get; set; }

    public Guid InquilinoId { get; set; }
    public string EmpresaNombre { get; set; }

    public string? ContactoNombre { get; set; }
    public string? Telefono { get; set; }
    public string Asunto { get; set; }
    public EstadoOrdenTrabajo Estado { get; set; }

    public DateTime? FechaUltimoMensaje { get; set; }
    public string? UltimoMensaje { get; set; }
    public DireccionInteraccion? UltimaDireccion { get; set; }
    public int TotalMensajes { get; set; }

    public DateTime? FechaActualizacion { get; set; }

    /// <summary>
    /// True only when the last message was incoming; a null UltimaDireccion yields false because
    /// the lifted comparison with null is false.
    /// </summary>
    public bool RequiereRespuesta =>
        UltimaDireccion == DireccionInteraccion.Entrante;
}

public class InteraccionAdjuntoDTO
{
    public Guid OrdenTrabajoInteraccionId { get; set; }
    public string Nombre { get; set; }
    public string Tipo { get; set; }
    public string ContenidoBase64 { get; set; }
    /// <summary>
    /// Case-insensitive prefix test, so image/PNG and IMAGE/jpeg both count; a null or empty Tipo
    /// yields false.
    /// </summary>
    public bool EsImagen =>
        !string.IsNullOrEmpty(Tipo) && Tipo.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Builds data:&lt;Tipo&gt;;base64,&lt;content&gt;; for example, Tipo image/png gives
    /// data:image/png;base64, followed by the content. A null part is concatenated as empty.
    /// </summary>
    public string DataUri =>
        "data:" + Tipo + ";base64," + ContenidoBase64;
}
