/*
 * Tracks a lead's status; Nuevo is 0, the default, ending in Convertido or Descartado.
 */
namespace Brimezo.Shared.Models.Crm;

public enum EstadoLead
{
    Nuevo,
    Contactado,
    Calificado,
    Convertido,
    Descartado
}
