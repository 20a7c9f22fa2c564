/*
 * Mensual is 0, so an unset frequency reads as monthly.
 */
namespace Brimezo.Shared.Models.Pendientes;

/// <summary>
/// Frecuencia con la que llega o debe tramitarse un servicio recurrente.
/// </summary>
public enum FrecuenciaServicio
{
    Mensual,
    Anual,
    PorFactura
}
