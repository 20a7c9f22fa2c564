/*
 * Whether a branch is owned or rented; Propiedad is 0.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum SucursalDe
    {
        Propiedad,
        Renta
    }
}
