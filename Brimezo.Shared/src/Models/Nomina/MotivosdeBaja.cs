/*
 * Reason an employee left: dismissal (0) or resignation (1).
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum MotivosdeBaja
    {
        Despido,
        Renuncia
    }
}
