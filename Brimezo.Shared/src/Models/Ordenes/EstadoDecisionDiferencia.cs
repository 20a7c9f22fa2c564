/*
 * Decision on a purchase difference: pending, accepted, or rejected.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum EstadoDecisionDiferencia
{
    Pendiente,
    Aceptada,
    Rechazada
}
