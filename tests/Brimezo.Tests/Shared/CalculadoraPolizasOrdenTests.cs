/*
 * Tests for the engine that derives target accounting entries from order and payment snapshots and
 * compares entry lines. ObjetivosDeOrden turns an accepted order into a sequence of balanced
 * entries, ObjetivosDePago turns a payment into one income entry, and LineasEquivalentes decides
 * whether two line sets match. All tests share one Cuentas set, so lines can be located by account
 * id.
 */
using Brimezo.Shared.Contabilidad;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Tests.Shared;

public class CalculadoraPolizasOrdenTests
{
    /// <summary>
    /// Each account gets its own fresh Guid, so the Single lookups by CuentaId below match exactly
    /// one line.
    /// </summary>
    private static readonly CuentasMotor Cuentas = new()
    {
        Clientes = Guid.NewGuid(), Ventas = Guid.NewGuid(), IVANoCobrado = Guid.NewGuid(), IVACobrado = Guid.NewGuid(),
        AnticiposClientes = Guid.NewGuid(), OrdenDeudora = Guid.NewGuid(), OrdenAcreedora = Guid.NewGuid(), CajaOtrosMedios = Guid.NewGuid()
    };

    [Fact]
    public void Orden_con_factura_parcial_anticipo_e_iva_proporcional()
    {
        var factura = new RelacionFacturaSnapshot
        {
            FacturaOrdenId = Guid.NewGuid(), FacturaId = Guid.NewGuid(), Folio = "F-10",
            Fecha = new DateTime(2025, 3, 10), Total = 116m, Impuestos = 16m
        };
        var orden = new OrdenSnapshot
        {
            OrdenId = Guid.NewGuid(), ClienteId = Guid.NewGuid(), Aceptada = true, Folio = 7,
            Fecha = new DateTime(2025, 3, 1), Subtotal = 200m, Impuestos = 32m,
            Facturas = { factura },
            // Anticipo sin factura de 58 (la mitad), cobrado después de facturar.
            Cobros = { new CobroSnapshot { PagoId = Guid.NewGuid(), DetallePagoId = Guid.NewGuid(), Importe = 58m, Fecha = new DateTime(2025, 3, 20) } }
        };

        var polizas = CalculadoraPolizasOrden.ObjetivosDeOrden(orden, Cuentas);

        // The expected order is memorandum, invoice accrual, advance application, then VAT
        // reclassification, and every one of these entries must balance.
        Assert.Equal(new[] { OrigenPoliza.MemorandumOrden, OrigenPoliza.DevengoFactura, OrigenPoliza.AplicacionAnticipo, OrigenPoliza.ReclasificacionIVA },
            polizas.Select(p => p.Origen));
        Assert.All(polizas, p => Assert.Equal(p.TotalCargos, p.TotalAbonos));
        Assert.Equal(116m, polizas[0].TotalCargos);
        Assert.Equal(58m, polizas[2].TotalCargos);
        // La aplicación toma la fecha del anticipo, y el IVA cubierto es la mitad.
        Assert.Equal(new DateTime(2025, 3, 20), polizas[2].Fecha);
        // The 58 advance covers 58 / 116, one half of the invoice, so half of its 16 in VAT, 8, is
        // credited to IVACobrado.
        Assert.Equal(8m, polizas[3].Lineas.Single(l => l.CuentaId == Cuentas.IVACobrado).Abono);
    }

    [Fact]
    public void Orden_no_aceptada_o_cancelada_no_genera_polizas()
    {
        Assert.Empty(CalculadoraPolizasOrden.ObjetivosDeOrden(new OrdenSnapshot { Aceptada = false, Subtotal = 10m }, Cuentas));
        Assert.Empty(CalculadoraPolizasOrden.ObjetivosDeOrden(new OrdenSnapshot { Aceptada = true, Cancelada = true, Subtotal = 10m }, Cuentas));
        // A null order is rejected with ArgumentNullException rather than yielding an empty list.
        Assert.Throws<ArgumentNullException>(() => CalculadoraPolizasOrden.ObjetivosDeOrden(null!, Cuentas));
    }

    [Fact]
    public void Pago_abona_clientes_o_anticipos_y_omite_contratos()
    {
        var facturaOrdenId = Guid.NewGuid();
        var pago = new PagoSnapshot
        {
            PagoId = Guid.NewGuid(), ClienteId = Guid.NewGuid(), Folio = 3, Fecha = new DateTime(2025, 4, 1), CuentaCobroId = Guid.NewGuid(),
            Detalles =
            {
                new PagoDetalleSnapshot { DetallePagoId = Guid.NewGuid(), Importe = 100.005m, FacturaOrdenId = facturaOrdenId },
                new PagoDetalleSnapshot { DetallePagoId = Guid.NewGuid(), Importe = 50m },
                new PagoDetalleSnapshot { DetallePagoId = Guid.NewGuid(), Importe = 999m, EsContrato = true }
            }
        };

        var poliza = Assert.Single(CalculadoraPolizasOrden.ObjetivosDePago(pago, Cuentas));

        Assert.Equal(Tipodepoliza.Ingreso, poliza.Tipo);
        // The 999 contract detail is left out. 100.005 rounds to 100.01 (midpoint away from zero,
        // not to even), which adds to 50 for 150.01.
        Assert.Equal(150.01m, poliza.Lineas.Single(l => l.CuentaId == pago.CuentaCobroId).Cargo);
        // The detail linked to an invoice credits Clientes, while the one without FacturaOrdenId
        // credits AnticiposClientes.
        Assert.Equal(100.01m, poliza.Lineas.Single(l => l.CuentaId == Cuentas.Clientes).Abono);
        Assert.Equal(50m, poliza.Lineas.Single(l => l.CuentaId == Cuentas.AnticiposClientes).Abono);
    }

    [Fact]
    public void Lineas_equivalentes_ignora_el_orden_pero_no_los_importes()
    {
        var a = new LineaObjetivo { CuentaId = Cuentas.Clientes, Cargo = 10m };
        var b = new LineaObjetivo { CuentaId = Cuentas.Ventas, Abono = 10m };

        Assert.True(CalculadoraPolizasOrden.LineasEquivalentes(new[] { a, b }, new[] { b, a }));
        // The same lines in any order are equivalent, but a 0.01 difference in an amount is not.
        Assert.False(CalculadoraPolizasOrden.LineasEquivalentes(new[] { a, b }, new[] { a, new LineaObjetivo { CuentaId = Cuentas.Ventas, Abono = 10.01m } }));
    }
}
