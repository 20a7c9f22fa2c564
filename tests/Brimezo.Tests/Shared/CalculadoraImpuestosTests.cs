/*
 * Tests for the tax calculator: freezing a product's tax configuration into a per-line breakdown
 * at a given date, netting that breakdown, and converting between prices with and without taxes,
 * plus the margin behavior of the price DTO. By default the Config helper builds an active,
 * federal, non-withholding tax with no end date, and each test checks validity against the fixed
 * Hoy date.
 */
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Tests.Shared;

public class CalculadoraImpuestosTests
{
    private static readonly DateTime Hoy = new(2025, 6, 15);

    private static ImpuestoProducto Config(string clave, decimal tasa, Factor factor, bool retencion = false,
        LocalOFederal ambito = LocalOFederal.Federal, bool activo = true, DateTime? finVigencia = null) => new()
    {
        Impuesto = new Impuesto
        {
            ClaveImpuesto = clave,
            Descripcion = clave,
            Tasa = tasa,
            Factor = factor,
            Retención = retencion,
            LocalOFederal = ambito,
            Activo = activo,
            FechaFinDeVigencia = finVigencia
        }
    };

    [Fact]
    public void Congela_solo_impuestos_vigentes_y_calcula_importes()
    {
        // Only the first four entries should survive. The inactive one, the one whose validity
        // ended the day before Hoy and the entry with no Impuesto are dropped.
        var config = new[]
        {
            Config("002", 0.16m, Factor.Tasa),
            Config("001", 0.10m, Factor.Tasa, retencion: true),
            Config("003", 2.50m, Factor.Cuota, ambito: LocalOFederal.Local),
            Config("002", 0m, Factor.Exento),
            Config("002", 0.08m, Factor.Tasa, activo: false),
            Config("002", 0.08m, Factor.Tasa, finVigencia: Hoy.AddDays(-1)),
            new ImpuestoProducto()
        };

        var desglose = CalculadoraImpuestos.CongelarDesdeProducto(10.005m, 3, config, Hoy);

        Assert.Equal(4, desglose.Count);
        // 10.005 × 3 = 30.015, rounded to 30.02; every frozen tax carries that base.
        Assert.All(desglose, d => Assert.Equal(30.02m, d.Base));
        // Rate taxes round base × rate (30.02 × 0.16 = 4.8032 → 4.80), the quota tax is 2.50 per
        // unit × 3, and the exempt one is zero; results keep the configuration order.
        Assert.Equal(new[] { 4.80m, 3.00m, 7.50m, 0m }, desglose.Select(d => d.Importe));
        Assert.True(desglose[1].EsRetencion);
        Assert.True(desglose[2].EsLocal);
        // 4.80 + 7.50 trasladados - 3.00 retenido
        Assert.Equal(9.30m, CalculadoraImpuestos.ImporteNetoLinea(10.005m, 3, desglose));
    }

    [Fact]
    public void Precio_base_desde_precio_con_impuestos()
    {
        var config = new[] { Config("002", 0.16m, Factor.Tasa), Config("003", 0.50m, Factor.Cuota) };

        // (12.10 − 0.50 quota) / 1.16 = 10.00; the next assertion goes the other way, 10 + 1.60 +
        // 0.50 = 12.10.
        Assert.Equal(10.00m, CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(12.10m, config, Hoy));
        Assert.Equal(12.10m, CalculadoraImpuestos.PrecioUnitarioConImpuestos(10.00m, CalculadoraImpuestos.CongelarDesdeProducto(10m, 1, config, Hoy)));
    }

    [Fact]
    public void Retenciones_que_anulan_la_tasa_devuelven_el_precio_sin_dividir()
    {
        var config = new[] { Config("002", 0.10m, Factor.Tasa), Config("001", 1.10m, Factor.Tasa, retencion: true) };

        // The net factor 1 + 0.10 − 1.10 is zero, so the price comes back as given instead of
        // being divided.
        Assert.Equal(50m, CalculadoraImpuestos.PrecioBaseDesdeConImpuestos(50m, config, Hoy));
    }

    [Fact]
    public void Cambiar_el_costo_conserva_el_margen_mientras_no_hay_descuento()
    {
        var precio = new PrecioConImpuestoDTO { Costo = 80m, Margen_de_Ganancia = 25m };

        precio.Costo = 100m;
        Assert.Equal(125m, precio.Precio_de_Venta_SinImpuestos);
        precio.Descuento = 5m;
        Assert.Equal(95m, precio.Precio_de_Venta_SinImpuestos);
        precio.Descuento = 0m;
        Assert.Equal(125m, precio.Precio_de_Venta_SinImpuestos);
    }
}
