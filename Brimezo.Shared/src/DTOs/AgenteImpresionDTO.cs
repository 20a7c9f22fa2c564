/*
 * Carries one print agent registered for the tenant, with its identity, version, whether it is
 * enabled (Activo) and whether it is currently connected (EnLinea). It also lists the local
 * printers it reports, and that list starts empty rather than null.
 */
using Brimezo.Shared.Impresion;

namespace Brimezo.Shared.DTOs;

/// <summary>Agente de impresión registrado para el inquilino, con estado en vivo.</summary>
public class AgenteImpresionDTO
{
    public Guid Id { get; set; }
    public string Nombre { get; set; }
    public string Equipo { get; set; }
    public string? Version { get; set; }
    public bool Activo { get; set; }
    public bool EnLinea { get; set; }
    public DateTime? UltimaConexionUtc { get; set; }
    public List<ImpresoraLocalDTO> Impresoras { get; set; } = new();
}
