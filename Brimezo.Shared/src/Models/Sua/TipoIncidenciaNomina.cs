/*
 * Payroll incident kind valued 1 to 4, so the default 0 is unnamed.
 */
namespace Brimezo.Shared.Models.Sua;

public enum TipoIncidenciaNomina
{
    HorasExtra = 1,
    Incapacidad = 2,
    Falta = 3,
    Vacaciones = 4
}
