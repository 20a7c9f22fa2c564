/*
 * Declares the contract shared between the agent and its server: API and hub routes,
 * authentication header names, event names, size and time limits, and the JSON request and
 * response shapes. ClienteServidor serializes these classes with web defaults, so property names
 * travel in camelCase and are matched case-insensitively when read.
 */
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Impresion;

public static class ProtocoloAgenteImpresion
{
    public const string RutaHub = "/printAgentHub";

    public const string RutaApi = "api/print-agent";

    public const string HeaderAgente = "X-Brimezo-Agent";

    public const string HeaderToken = "X-Brimezo-Agent-Token";

    public const string EventoTrabajoNuevo = "TrabajoNuevo";

    public const string EventoRevocado = "Revocado";

    /// <summary>
    /// 15 × 1024 × 1024 = 15,728,640 bytes.
    /// </summary>
    public const int TamanoMaximoContenido = 15 * 1024 * 1024;

    public static readonly TimeSpan VigenciaTrabajo = TimeSpan.FromHours(24);

    public static readonly TimeSpan VigenciaCodigoVinculacion = TimeSpan.FromMinutes(15);
}

public class InicioVinculacionRequest
{
    public string Equipo { get; set; }

    public string Version { get; set; }
}

public class InicioVinculacionResponse
{
    public Guid SolicitudId { get; set; }

    public string Codigo { get; set; }

    /// <summary>
    /// The claim request must send this value back together with SolicitudId.
    /// </summary>
    public string ClaveSondeo { get; set; }

    public DateTime ExpiraUtc { get; set; }
}

public class ReclamoVinculacionRequest
{
    public Guid SolicitudId { get; set; }

    public string ClaveSondeo { get; set; }
}

public class ReclamoVinculacionResponse
{
    /// <summary>
    /// Nullable so that a claim without a tenant can be told apart; BindingGuard.AcceptClaim
    /// rejects such a claim whenever a tenant is expected.
    /// </summary>
    public Guid? InquilinoId { get; set; }

    public EstadoVinculacion Estado { get; set; }

    /// <summary>
    /// AgenteId and Token are nullable here, and Configuracion.Vinculado treats the agent as paired
    /// only once both are stored.
    /// </summary>
    public Guid? AgenteId { get; set; }

    public string Token { get; set; }

    public string NombreAgente { get; set; }

    public string Empresa { get; set; }
}

public class ImpresoraLocalDTO
{
    public string Nombre { get; set; }

    public bool Predeterminada { get; set; }
}

public class ReporteImpresorasRequest
{
    public string Version { get; set; }

    public string Equipo { get; set; }

    /// <summary>
    /// Initialized so that a request built without a list serializes an empty array rather than
    /// null.
    /// </summary>
    public List<ImpresoraLocalDTO> Impresoras { get; set; } = new();
}

public class TrabajoAgenteDTO
{
    public Guid Id { get; set; }

    public string Impresora { get; set; }

    public FormatoImpresion Formato { get; set; }

    public string Documento { get; set; }

    /// <summary>
    /// Defaults to 1 when the JSON omits the field.
    /// </summary>
    public int Copias { get; set; } = 1;
}

public class ResultadoTrabajoRequest
{
    public bool Exito { get; set; }

    public string Error { get; set; }
}
