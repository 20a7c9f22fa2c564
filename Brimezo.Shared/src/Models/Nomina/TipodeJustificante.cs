/*
 * Kind of justification for an absence: permit, lateness, or sick leave.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum TipodeJustificante
    {
        Permiso,
        Retardo,
        Incapacidad
    }
}
