/*
 * Job risk level, from Baja (0) up to Alta (2).
 */
namespace Brimezo.Shared.Models.Nomina;

public enum RiesgodePuesto
{
    Baja,
    Media,
    Alta
}
