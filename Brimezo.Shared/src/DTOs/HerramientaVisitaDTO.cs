/*
 * Holds one tool taken out on a visit. FechaSalida is always set, while FechaRetorno and Condicion
 * are nullable because a tool still out has neither a return date nor a return condition.
 */
namespace Brimezo.Shared.DTOs;

using Brimezo.Shared.Models.Proyectos;

/// <summary>
/// Control de herramientas en una visita: una fila = una herramienta que UN técnico
/// se lleva a la visita. FechaRetorno == null = "En visita"; con fecha = ya regresada,
/// y Condicion clasifica en qué estado volvió.
/// </summary>
public class HerramientaVisitaDTO
{
    public Guid HerramientaId { get; set; }
    public string Nombre { get; set; }
    public string CodigoActivo { get; set; }
    public DateTime FechaSalida { get; set; }
    public DateTime? FechaRetorno { get; set; }
    public CondicionRetorno? Condicion { get; set; }
}
