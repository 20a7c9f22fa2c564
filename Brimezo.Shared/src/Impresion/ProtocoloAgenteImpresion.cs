/*
 * Defines the agreement between the server and the local print agent: hub and REST routes, header
 * names, hub events, size and lifetime limits, and the messages exchanged. To pair, the agent
 * sends InicioVinculacionRequest and receives a SolicitudId, a code, a polling key and an expiry.
 * It then sends ReclamoVinculacionRequest with the SolicitudId and the polling key, and the reply
 * carries the state and, once linked, the agent's identity and token. The other types describe the
 * agent's printers, a print job and the job's result.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Impresion;

/// <summary>
/// Contrato compartido entre el servidor y el agente de impresión: rutas
/// del hub SignalR y de la API REST, nombres de los encabezados de
/// autenticación, eventos del hub y límites de tamaño.
/// </summary>
public static class ProtocoloAgenteImpresion
{
    /// <summary>Ruta donde se monta el hub SignalR de impresión</summary>
    public const string RutaHub = "/printAgentHub";

    /// <summary>Prefijo de las rutas REST del agente</summary>
    public const string RutaApi = "api/print-agent";

    /// <summary>Identificador del agente (en el handshake del hub y en peticiones REST)</summary>
    public const string HeaderAgente = "X-Brimezo-Agent";

    /// <summary>Token del agente vinculado</summary>
    public const string HeaderToken = "X-Brimezo-Agent-Token";

    /// <summary>Evento del hub: hay trabajos pendientes</summary>
    public const string EventoTrabajoNuevo = "TrabajoNuevo";

    /// <summary>Evento del hub: la vinculación fue revocada</summary>
    public const string EventoRevocado = "Revocado";

    /// <summary>15 MB de tamaño máximo de contenido</summary>
    public const int TamanoMaximoContenido = 15 * 1024 * 1024;

    /// <summary>Tiempo de vida de un trabajo</summary>
    public static readonly TimeSpan VigenciaTrabajo = TimeSpan.FromHours(24);

    /// <summary>Tiempo de vida del código de vinculación antes de expirar</summary>
    public static readonly TimeSpan VigenciaCodigoVinculacion = TimeSpan.FromMinutes(15);
}

/// <summary>Solicitud con la que el agente empieza a vincularse</summary>
public class InicioVinculacionRequest
{
    /// <summary>Nombre del equipo donde corre el agente</summary>
    public string? Equipo { get; set; }

    /// <summary>Versión del agente</summary>
    public string? Version { get; set; }
}

/// <summary>
/// This is the server's reply to InicioVinculacionRequest. SolicitudId and ClaveSondeo must be kept
/// and sent back together in each ReclamoVinculacionRequest.
/// </summary>
public class InicioVinculacionResponse
{
    /// <summary>Identificador del flujo de vinculación</summary>
    public Guid SolicitudId { get; set; }

    /// <summary>Código que el usuario teclea para vincular el agente</summary>
    public string? Codigo { get; set; }

    /// <summary>Secreto de sondeo que el agente manda en cada reclamo</summary>
    public string? ClaveSondeo { get; set; }

    /// <summary>Cuándo expira el código</summary>
    public DateTime ExpiraUtc { get; set; }
}

/// <summary>Solicitud con la que el agente pregunta por el estado de la vinculación</summary>
public class ReclamoVinculacionRequest
{
    /// <summary>Identificador del flujo de vinculación recibido al iniciar</summary>
    public Guid SolicitudId { get; set; }

    /// <summary>Clave de sondeo recibida en <see cref="InicioVinculacionResponse"/></summary>
    public string? ClaveSondeo { get; set; }
}

/// <summary>
/// Every field except Estado is nullable, so one reply can carry only the state while pairing has
/// not finished.
/// </summary>
public class ReclamoVinculacionResponse
{
    /// <summary>Identificador del inquilino</summary>
    public Guid? InquilinoId { get; set; }

    /// <summary>Estado de la vinculación</summary>
    public EstadoVinculacion Estado { get; set; }

    /// <summary>Identificador del agente</summary>
    public Guid? AgenteId { get; set; }

    /// <summary>Token del agente</summary>
    public string? Token { get; set; }

    /// <summary>Nombre del agente registrado</summary>
    public string? NombreAgente { get; set; }

    /// <summary>Razón social o nombre de la empresa dueña de la organización</summary>
    public string? Empresa { get; set; }
}

/// <summary>Una impresora del equipo del agente</summary>
public class ImpresoraLocalDTO
{
    /// <summary>Nombre de la impresora tal como la reporta el sistema operativo</summary>
    public string? Nombre { get; set; }

    /// <summary>Marca de impresora predeterminada del equipo</summary>
    public bool Predeterminada { get; set; }
}

/// <summary>Listado completo de impresoras del equipo del agente</summary>
public class ReporteImpresorasRequest
{
    /// <summary>Listado de impresoras del agente</summary>
    public List<ImpresoraLocalDTO> Impresoras { get; set; } = new();

    /// <summary>Versión del agente</summary>
    public string? Version { get; set; }

    /// <summary>Nombre del equipo donde corre el agente</summary>
    public string? Equipo { get; set; }
}

/// <summary>
/// A single print job, with the document text in Documento and how to read it in Formato.
/// </summary>
public class TrabajoAgenteDTO
{
    public Guid Id { get; set; }
    public string? Impresora { get; set; }
    /// <summary>
    /// Defaults to 1 copy when the field is not set or is missing from the JSON.
    /// </summary>
    public int Copias { get; set; } = 1;
    /// <summary>
    /// Decides how the Documento string has to be interpreted.
    /// </summary>
    public FormatoImpresion Formato { get; set; }

    /// <summary>Contenido del documento según <see cref="Formato"/></summary>
    public string? Documento { get; set; }
}

/// <summary>
/// The outcome of a print job, with Error carrying the message text next to the Exito flag.
/// </summary>
public class ResultadoTrabajoRequest
{
    public bool Exito { get; set; }
    public string? Error { get; set; }
}
