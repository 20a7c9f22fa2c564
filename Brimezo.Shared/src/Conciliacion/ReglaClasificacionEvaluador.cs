/*
 * Picks a classification rule for a bank movement's concept text by direction, priority and a
 * plain substring test. Both the concept and each rule's pattern are stripped of accents and
 * uppercased with the same Normalizar, so matching ignores accents and case.
 */
using Brimezo.Shared.Models.Conciliacion;

namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Evalúa qué regla de clasificación aplica a un concepto de un movimiento
/// bancario, comparando patrones sin acentos y sin distinción de mayúsculas.
/// </summary>
public static class ReglaClasificacionEvaluador
{
    /// <summary>
    /// Devuelve la regla activa con mayor prioridad (y, a igualdad, la más
    /// antigua) cuyo patrón aparece dentro del concepto normalizado y cuyo
    /// AplicaA coincide con la dirección del movimiento; null si ninguna
    /// aplica.
    /// </summary>
    public static ReglaClasificacionBancaria? PrimeraCoincidencia(
        IEnumerable<ReglaClasificacionBancaria> reglas,
        string? concepto,
        bool esDeposito)
    {
        // The concept is normalized once. A null concept becomes empty and can then match no rule,
        // because blank patterns are filtered out.
        string conceptoNormalizado = Normalizar(concepto);
        if (reglas is null)
        {
            return null;
        }

        // Rules are sorted with ascending Prioridad, so the smaller value wins, and ties go to the
        // earliest FechaCreacion. Example: the pattern "comisión" matches the concept "Cargo
        // Comision Mensual". Patterns are not trimmed, so their spaces must match too.
        return reglas
            .Where(r => r is not null && r.Activa && !string.IsNullOrWhiteSpace(r.Patron))
            .Where(r => r.AplicaA == AplicaAMovimiento.Ambos ||
                (esDeposito ? r.AplicaA == AplicaAMovimiento.Depositos : r.AplicaA == AplicaAMovimiento.Retiros))
            .OrderBy(r => r.Prioridad)
            .ThenBy(r => r.FechaCreacion)
            .FirstOrDefault(r => conceptoNormalizado.Contains(Normalizar(r.Patron), StringComparison.Ordinal));
    }

    public static string Normalizar(string? texto)
        => string.IsNullOrEmpty(texto) ? string.Empty : ParseoComun.QuitarAcentos(texto).ToUpperInvariant();
}
