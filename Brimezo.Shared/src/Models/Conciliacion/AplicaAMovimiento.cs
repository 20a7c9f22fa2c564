/*
 * Which statement lines a classification rule applies to: deposits, withdrawals or both.
 */
namespace Brimezo.Shared.Models.Conciliacion;

public enum AplicaAMovimiento
{
    Ambos,
    Depositos,
    Retiros
}
