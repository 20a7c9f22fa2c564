/*
 * Opportunity pipeline stage; Prospeccion is 0, ending in Ganada or Perdida.
 */
namespace Brimezo.Shared.Models.Crm;

public enum EtapaOportunidad
{
    Prospeccion,
    Propuesta,
    Negociacion,
    Ganada,
    Perdida,

    // Usados por el servidor y las pantallas.
    Contactado
}
