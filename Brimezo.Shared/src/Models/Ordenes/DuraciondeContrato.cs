/*
 * Contract duration: Definido (0) or Indefinido (1).
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum DuraciondeContrato
{
    Definido,
    Indefinido
}
