/*
 * Checks how the evaluator chooses one bank-classification rule for a movement description. Only
 * active rules whose direction fits the movement and whose pattern matches count, with accents and
 * case ignored, and they are ordered by lowest priority and then by earliest creation date.
 */
using Brimezo.Shared.Conciliacion;
using Brimezo.Shared.Models.Conciliacion;

namespace Brimezo.Tests.Shared;

public class ReglaClasificacionEvaluadorTests
{
    /// <summary>
    /// Builds a rule with a fresh id. The day argument sets the January 2025 creation date that
    /// breaks ties in priority.
    /// </summary>
    private static ReglaClasificacionBancaria Regla(string patron, AplicaAMovimiento aplica, int prioridad, bool activa = true, int dia = 1) => new()
    {
        ReglaClasificacionBancariaId = Guid.NewGuid(),
        Patron = patron,
        AplicaA = aplica,
        Prioridad = prioridad,
        Activa = activa,
        FechaCreacion = new DateTime(2025, 1, dia)
    };

    [Fact]
    public void Gana_la_de_menor_prioridad_sin_importar_acentos_ni_mayusculas()
    {
        var general = Regla("comision", AplicaAMovimiento.Ambos, 5);
        var especifica = Regla("COMISIÓN SPEI", AplicaAMovimiento.Retiros, 1);

        // Both patterns match once accents and case are ignored. The specific rule wins on
        // priority 1, even though it comes second in the list.
        var r = ReglaClasificacionEvaluador.PrimeraCoincidencia(new[] { general, especifica }, "Comisión spei por envío", esDeposito: false);

        Assert.Same(especifica, r);
    }

    [Fact]
    public void Respeta_direccion_reglas_inactivas_y_empate_por_fecha()
    {
        var soloDepositos = Regla("PAGO", AplicaAMovimiento.Depositos, 1);
        var inactiva = Regla("PAGO", AplicaAMovimiento.Retiros, 1, activa: false);
        var tardia = Regla("PAGO", AplicaAMovimiento.Retiros, 2, dia: 9);
        var temprana = Regla("PAGO", AplicaAMovimiento.Ambos, 2, dia: 2);
        var reglas = new[] { soloDepositos, inactiva, tardia, temprana };

        // For withdrawals, the deposits-only rule and the inactive rule drop out, leaving two at
        // priority 2, and the one created on 2 January beats 9 January. For deposits, the
        // priority-1 rule wins, and text that matches no rule yields null.
        Assert.Same(temprana, ReglaClasificacionEvaluador.PrimeraCoincidencia(reglas, "PAGO PROVEEDOR", esDeposito: false));
        Assert.Same(soloDepositos, ReglaClasificacionEvaluador.PrimeraCoincidencia(reglas, "PAGO PROVEEDOR", esDeposito: true));
        Assert.Null(ReglaClasificacionEvaluador.PrimeraCoincidencia(reglas, "TRASPASO", esDeposito: true));
    }
}
