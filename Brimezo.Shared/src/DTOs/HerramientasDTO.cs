/*
 * Tool checkout and return requests. A checkout names an employee and the tool ids, a return lists
 * each tool with its condition, and an apply request carries an optional container id and an
 * optional idempotency key.
 */
using Brimezo.Shared.Models.Proyectos;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.DTOs;

public class AplicarSalidaDTO
{
    public Guid? ContenedorId { get; set; }
    public Guid? IdempotencyKey { get; set; }
}

public class SacarHerramientasDTO
{
    public Guid EmpleadoId { get; set; }
    public List<Guid> HerramientaIds { get; set; } = new();
}

public class DevolucionHerramientaDTO
{
    public Guid HerramientaId { get; set; }
    public CondicionRetorno Condicion { get; set; }
}

public class DevolverHerramientasDTO
{
    /// <summary>
    /// Starts empty, so a request that omits the list arrives as zero returns rather than null.
    /// </summary>
    public List<DevolucionHerramientaDTO> Devoluciones { get; set; } = new();
}
