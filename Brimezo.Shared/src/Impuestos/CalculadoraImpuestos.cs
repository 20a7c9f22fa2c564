/*
 * Computes the tax breakdown of a cart line from a product's tax configuration.
 * CongelarDesdeProducto keeps only taxes that are active and in date, and copies their rate,
 * factor, withholding flag and local flag into new rows, so the line keeps that rate even if the
 * catalog changes later. RecalcularDesglose then fills Base and Importe for each row. Every amount
 * is rounded to 2 decimals with ties away from zero. PrecioUnitarioConImpuestos works per unit and
 * PrecioBaseDesdeConImpuestos reverses it, while ImporteNetoLinea works on the whole line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Shared.Impuestos;

/// <summary>
/// Calcula el desglose de impuestos de un artículo a partir de su
/// configuración (<see cref="ImpuestoProducto"/> + <see cref="Impuesto"/> ya
/// hidratado). Son funciones puras explícitas que operan sobre el objeto de
/// entrada.
/// </summary>
public static class CalculadoraImpuestos
{
    /// <summary>
    /// Copia los <see cref="ImpuestoProducto"/> vigentes de un producto a la
    /// lista de impuestos de un artículo del carrito (congela la tasa del
    /// momento: si después cambia la tasa del catálogo, lo ya agregado al
    /// carrito conserva la tasa con la que se cotizó). El llamador ya debe
    /// haber poblado la navegación `Impuesto` de cada `ImpuestoProducto`
    /// </summary>
    public static List<ArticuloCarritoImpuesto> CongelarDesdeProducto(
        decimal precioSin,
        int cantidad,
        IEnumerable<ImpuestoProducto>? configuracion,
        DateTime? fecha = null)
    {
        var desglose = new List<ArticuloCarritoImpuesto>();
        // A null configuration gives an empty list, so callers never receive null.
        if (configuracion == null) return desglose;

        // Only the date part is compared in EstaVigente, so the time of day in fecha makes no
        // difference.
        var hoy = fecha ?? DateTime.Today;
        foreach (var impuestoProducto in configuracion)
        {
            var impuesto = impuestoProducto?.Impuesto;
            // An entry without a populated Impuesto or with a blank ClaveImpuesto is skipped
            // quietly and does not throw.
            if (impuesto == null || string.IsNullOrWhiteSpace(impuesto.ClaveImpuesto)) continue;
            if (!EstaVigente(impuesto, hoy)) continue;

            desglose.Add(new ArticuloCarritoImpuesto
            {
                ArticuloCarritoImpuestoId = Guid.NewGuid(),
                ClaveImpuesto = impuesto.ClaveImpuesto,
                Descripcion = impuesto.Descripcion,
                Tasa = impuesto.Tasa,
                Factor = impuesto.Factor,
                EsRetencion = impuesto.Retención,
                EsLocal = impuesto.LocalOFederal == LocalOFederal.Local,
            });
        }

        // The initializer leaves Base and Importe at their defaults, and this call fills them, so
        // it must run after every row has been added.
        RecalcularDesglose(precioSin, cantidad, desglose);
        return desglose;
    }

    /// <summary>
    /// Both bounds are inclusive: a tax that starts or ends on fecha's day is in force. A missing
    /// bound leaves that side open, and an inactive tax fails whatever its dates are.
    /// </summary>
    public static bool EstaVigente(Impuesto impuesto, DateTime fecha)
    {
        if (!impuesto.Activo) return false;
        if (impuesto.FechaInicioDeVigencia.HasValue && impuesto.FechaInicioDeVigencia.Value.Date > fecha.Date) return false;
        if (impuesto.FechaFinDeVigencia.HasValue && impuesto.FechaFinDeVigencia.Value.Date < fecha.Date) return false;
        return true;
    }

    /// <summary>
    /// Recalcula Base e Importe de cada renglón del desglose a partir del
    /// precio unitario sin impuestos y la cantidad; llamar después de cambiar
    /// cualquiera de los dos
    /// </summary>
    public static void RecalcularDesglose(decimal precioSin, int cantidad, List<ArticuloCarritoImpuesto>? desglose)
    {
        if (desglose == null) return;
        var baseLinea = BaseLinea(precioSin, cantidad);
        foreach (var linea in desglose)
        {
            // Every row on the line gets the same base. Only Importe changes with each row's
            // factor.
            linea.Base = baseLinea;
            linea.Importe = ImporteImpuesto(baseLinea, cantidad, linea.Tasa, linea.Factor);
        }
    }

    /// <summary>
    /// Base imponible de la línea: precio sin impuestos multiplicado por la
    /// cantidad y redondeado a 2 decimales
    /// </summary>
    public static decimal BaseLinea(decimal precioSin, int cantidad)
    {
        // Example: 10.005 × 3 = 30.015, which rounds to 30.02.
        return Math.Round(precioSin * cantidad, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Importe de un impuesto para una línea: {base × tasa}, {cantidad × cuota
    /// fija} (cuota se cobra por unidad) o 0 para exento
    /// </summary>
    public static decimal ImporteImpuesto(decimal baseLinea, int cantidad, decimal tasa, Factor factor)
    {
        // The result is always positive, because withholdings are subtracted by the caller.
        // Example: base 100.00 with rate 0.16 gives 16.00, and a Cuota of 2.50 with quantity 3
        // gives 7.50. Any factor other than Cuota or Exento is applied as a rate.
        return factor switch
        {
            Factor.Cuota => Math.Round(cantidad * tasa, 2, MidpointRounding.AwayFromZero),
            Factor.Exento => 0m,
            _ => Math.Round(baseLinea * tasa, 2, MidpointRounding.AwayFromZero),
        };
    }

    /// <summary>
    /// Importe neto de impuestos de la línea: traslados suman, retenciones
    /// restan — con cero impuestos devuelve 0
    /// </summary>
    public static decimal ImporteNetoLinea(decimal precioSin, int cantidad, IEnumerable<ArticuloCarritoImpuesto>? desglose)
    {
        if (desglose == null) return 0m;
        var baseLinea = BaseLinea(precioSin, cantidad);
        decimal total = 0m;
        foreach (var imp in desglose)
        {
            // This recomputes from Tasa and Factor instead of reading the stored Importe, so the
            // result follows the precio and cantidad passed in even if RecalcularDesglose was not
            // called.
            var importe = ImporteImpuesto(baseLinea, cantidad, imp.Tasa, imp.Factor);
            // Example: base 100.00 with a 0.16 transfer and a 0.10 withholding gives 16.00 − 10.00
            // = 6.00.
            total += imp.EsRetencion ? -importe : importe;
        }
        return total;
    }

    /// <summary>
    /// Precio unitario CON impuestos del artículo aplicando todos sus
    /// impuestos por unidad (tasa: tasa × precio sin impuestos; cuota: la
    /// cuota directa; exento: nada; las retenciones restan) sobre el precio
    /// sin impuestos, a diferencia de
    /// <see cref="ImporteImpuesto"/>/<see cref="ImporteNetoLinea"/> que sí
    /// operan sobre la línea completa (base × cantidad)
    /// </summary>
    public static decimal PrecioUnitarioConImpuestos(decimal precioSin, IEnumerable<ArticuloCarritoImpuesto>? desglose)
    {
        if (desglose == null) return precioSin;
        decimal total = 0m;
        foreach (var imp in desglose)
        {
            // Rate taxes are applied to the unit price here, not to base × quantity, so rounding
            // can differ from cantidad × this price.
            decimal porUnidad = imp.Factor switch
            {
                Factor.Cuota => imp.Tasa,
                Factor.Exento => 0m,
                _ => precioSin * imp.Tasa,
            };
            total += imp.EsRetencion ? -porUnidad : porUnidad;
        }
        // Only the sum of unit taxes is rounded. Example: precioSin 10.00 with rate 0.16 and Cuota
        // 0.50 gives 10.00 + 2.10 = 12.10.
        return precioSin + Math.Round(total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Precio base sin impuestos a partir del precio con impuestos: inversa
    /// de <see cref="PrecioUnitarioConImpuestos"/> aplicada a la configuración
    /// vigente. El parámetro `configuracion` toma los `ImpuestoProducto` ya
    /// hidratados con su `Impuesto`. Fórmula: base = (precio − cuotas fijas) /
    /// (1 + tasas trasladadas − tasas retenidas)
    /// </summary>
    public static decimal PrecioBaseDesdeConImpuestos(
        decimal precioCon,
        IEnumerable<ImpuestoProducto>? configuracion,
        DateTime? fecha = null)
    {
        if (configuracion == null) return precioCon;
        var hoy = fecha ?? DateTime.Today;

        decimal tasaTotal = 0m;
        decimal cuotaTotal = 0m;
        foreach (var impuestoProducto in configuracion)
        {
            var impuesto = impuestoProducto?.Impuesto;
            if (impuesto == null || string.IsNullOrWhiteSpace(impuesto.ClaveImpuesto)) continue;
            if (!EstaVigente(impuesto, hoy)) continue;

            switch (impuesto.Factor)
            {
                case Factor.Exento:
                    continue; // no afecta el precio unitario
                case Factor.Cuota:
                    cuotaTotal += impuesto.Retención ? -impuesto.Tasa : impuesto.Tasa;
                    break;
                default:
                    tasaTotal += impuesto.Retención ? -impuesto.Tasa : impuesto.Tasa;
                    break;
            }
        }

        // Example: precioCon 12.10 with rate 0.16 and Cuota 0.50 gives (12.10 − 0.50) / 1.16 =
        // 10.00.
        decimal divisor = 1m + tasaTotal;
        // If withholdings equal or exceed the transferred rates, the divisor is zero or negative,
        // and the price is returned unchanged instead of being divided.
        if (divisor <= 0m) return precioCon;
        return Math.Round((precioCon - cuotaTotal) / divisor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Clona un desglose para usarlo en otro artículo: mismo contenido pero
    /// con Id nuevo y relación al nuevo artículo
    /// </summary>
    public static List<ArticuloCarritoImpuesto> ClonarParaLinea(IEnumerable<ArticuloCarritoImpuesto>? desglose, Guid articuloCarritoId)
    {
        if (desglose == null) return new List<ArticuloCarritoImpuesto>();
        // Base and Importe are copied as they are, not recomputed. Call RecalcularDesglose if the
        // new line has a different price or quantity.
        return desglose.Select(imp => new ArticuloCarritoImpuesto
        {
            ArticuloCarritoImpuestoId = Guid.NewGuid(),
            ArticuloCarritoId = articuloCarritoId,
            ClaveImpuesto = imp.ClaveImpuesto,
            Descripcion = imp.Descripcion,
            Tasa = imp.Tasa,
            Factor = imp.Factor,
            EsRetencion = imp.EsRetencion,
            EsLocal = imp.EsLocal,
            Base = imp.Base,
            Importe = imp.Importe,
        }).ToList();
    }
}
