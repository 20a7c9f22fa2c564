/*
 * Minimum wage zone: general (0) or border (1).
 */
namespace Brimezo.Shared.Models.Sua;

public enum ZonaSalarioMinimo
{
    General,
    Frontera,

    // Otros nombres con que las pantallas y el timbrado llaman a la zona fronteriza.
    FronteraNorte = Frontera,
    Zona03Frontera = Frontera,
}
