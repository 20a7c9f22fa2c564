/*
 * Affiliation movement: hire, termination, salary change, rehire, absence, or disability.
 */
namespace Brimezo.Shared.Models.Sua;

public enum TipoMovimientoAfiliatorio
{
    Alta,
    Baja,
    ModificacionSalario,
    Reingreso,
    Ausentismo,
    Incapacidad
}
