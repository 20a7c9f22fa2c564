/*
 * Project status. Three members have Display names with spaces, while Iniciado, Completo and
 * EnPausa have none.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Proyectos;

public enum EstadoparaProyectos
{
    Iniciado,
    [Display(Name = "En Proceso")]
    EnProceso,
    Completo,
    [Display(Name="No se Completo")]
    NoseCompleto,
    [Display(Name = "Por Vencer")]
    PorVencer,
    EnPausa,

    // Usados por el servidor y las pantallas.
    Planeacion,
    Cancelado
}
