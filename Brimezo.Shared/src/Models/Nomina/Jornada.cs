/*
 * Shift length, full or half; Completa is 0, the default.
 */
namespace Brimezo.Shared.Models.Nomina
{
    public enum Jornada
    {
        Completa,
        MedioTurno
    }
}
