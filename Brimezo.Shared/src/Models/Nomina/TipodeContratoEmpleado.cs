/*
 * Employee contract type: Eventual (0) or Planta (1).
 */
namespace Brimezo.Shared.Models.Nomina;

public enum TipodeContratoEmpleado
{
    Eventual,
    Planta
}
