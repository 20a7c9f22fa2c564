/*
 * Payroll periodicity valued 7 and 14, so the default 0 matches no member.
 */
namespace Brimezo.Shared.Models.Sua;

public enum PeriodicidadNomina
{
    Semanal = 7,
    Catorcenal = 14
}
