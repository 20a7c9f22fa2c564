/*
 * Minimum wage zone: general (0) or border (1).
 */
namespace Brimezo.Shared.Models.Sua;

public enum ZonaSalarioMinimo
{
    General,
    Frontera
}
