/*
 * Attendance clock event for an employee: entry, break start, break end, or exit.
 */
namespace Brimezo.Shared.Models.Nomina;
public enum AttendanceState
{
   Entrada,
   InicioDescanso,
   TerminoDescanso,
   Salida
}
