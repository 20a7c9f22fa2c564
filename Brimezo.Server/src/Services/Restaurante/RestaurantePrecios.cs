/*
 * Fixes the price and tax breakdown of an order line when it is added, from a product read on the
 * server. Later totals and checkout read only that stored snapshot. Congelar must run before Total
 * or Articulo can use the stored figures. Articulo refuses lines without a snapshot and checks the
 * stored tax amount again before building the cart row. Each failure raises RestauranteException
 * carrying its HTTP status.
 */
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Server.Services.Restaurante;

/// <summary>
/// Frontera única de cobro: al añadir la línea se congela un <c>Producto</c>
/// calificado server-side; todas las lecturas usan este snapshot.
/// </summary>
public static class RestaurantePrecios
{
    public static void Congelar(Shared.Models.Restaurante.LineaComanda linea, Producto producto)
    {
        // Only products marked as services can be priced this way; anything else fails with 400
        // before any line field is written.
        if (!producto.Es_Servicio)
        {
            throw new RestauranteException("El cobro de restaurante requiere platillos configurados como servicio; el inventario por recetas aún no está habilitado.", StatusCodes.Status400BadRequest);
        }

        // The pre-tax price is rounded to cents half away from zero, so 10.005 becomes 10.01.
        var baseUnitaria = Math.Round(producto.Precio_de_Venta_SinImpuesto, 2, MidpointRounding.AwayFromZero);
        var lista = CalculadoraImpuestos.CongelarDesdeProducto(baseUnitaria, linea.Cantidad, producto.Impuestos);
        // With no taxes and a zero base, the tax-inclusive sale price becomes the base itself, for
        // example 0 becomes 25.00.
        if (lista.Count == 0 && baseUnitaria == 0)
        {
            // Cuando el catálogo sólo sabe el total (sin carga fiscal), ese dato es el único precio.
            baseUnitaria = producto.Precio_de_Venta;
        }

        // The snapshot is rejected when the base is negative, or still has more than two decimals
        // after the fallback above, or when its unit price with taxes, rounded to cents, differs
        // from the catalog sale price. Example: a base of 10.00 with a tax that yields 11.60
        // passes only if Precio_de_Venta is exactly 11.60.
        if (baseUnitaria < 0
            || baseUnitaria != Math.Round(baseUnitaria, 2)
            || Math.Round(CalculadoraImpuestos.PrecioUnitarioConImpuestos(baseUnitaria, lista), 2, MidpointRounding.AwayFromZero) != producto.Precio_de_Venta)
        {
            throw new RestauranteException("Revisa el precio base y los impuestos de " + producto.Nombre + "; no coinciden con su precio de venta.", StatusCodes.Status400BadRequest);
        }

        // The line fields are written only after validation passes, so a rejected product leaves
        // the line unchanged.
        CalculadoraImpuestos.RecalcularDesglose(baseUnitaria, linea.Cantidad, lista);
        linea.PrecioBase = baseUnitaria;
        linea.ImporteImpuestos = CalculadoraImpuestos.ImporteNetoLinea(baseUnitaria, linea.Cantidad, lista);
        linea.ImpuestosJson = System.Text.Json.JsonSerializer.Serialize(lista);
    }

    public static decimal Total(Shared.Models.Restaurante.LineaComanda linea)
    {
        // Lines that have both stored figures total as base times quantity plus tax: 10.00 × 3 +
        // 4.80 = 34.80. Lines without them fall back to the unit price times quantity.
        return linea.PrecioBase.HasValue && linea.ImporteImpuestos.HasValue
            ? Math.Round(linea.PrecioBase.Value * linea.Cantidad + linea.ImporteImpuestos.Value, 2, MidpointRounding.AwayFromZero)
            : Math.Round(linea.Precio * linea.Cantidad, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Adaptador de la línea congelada a la fila del carrito existente,
    /// con venta a precio con impuestos.</summary>
    public static ArticuloCarrito Articulo(Shared.Models.Restaurante.LineaComanda linea, int numero)
    {
        // A line without a complete snapshot cannot be charged, and no tax breakdown is guessed
        // for it (409).
        if (!linea.PrecioBase.HasValue || !linea.ImporteImpuestos.HasValue || linea.ImpuestosJson == null)
        {
            throw new RestauranteException("Esta comanda pertenece al piloto anterior al cobro. Revisa su venta por separado en Brimezo; no se asumirá su desglose de impuestos.", StatusCodes.Status409Conflict);
        }

        var articuloId = Guid.NewGuid();
        // The stored tax list is deserialized and tied to a freshly generated cart item id.
        var lista = CalculadoraImpuestos.ClonarParaLinea(System.Text.Json.JsonSerializer.Deserialize<List<ArticuloCarritoImpuesto>>(linea.ImpuestosJson)!, articuloId);
        // The tax amount is recomputed from the stored base and quantity. A mismatch with the
        // stored amount stops checkout with 409.
        if (CalculadoraImpuestos.ImporteNetoLinea(linea.PrecioBase.Value, linea.Cantidad, lista) != linea.ImporteImpuestos.Value)
        {
            throw new RestauranteException("El desglose de impuestos del servicio requiere revisión.", StatusCodes.Status409Conflict);
        }

        return new ArticuloCarrito
        {
            ArticuloCarritoId = articuloId,
            ProductoId = linea.ProductoId,
            NumeroDeLinea = numero,
            Cantidad = linea.Cantidad,
            Especificacion = linea.Producto + (string.IsNullOrEmpty(linea.Notas) ? "" : " · " + linea.Notas),
            PrecioSinImpuestos = linea.PrecioBase.Value,
            PrecioConImpuestos = linea.Precio,
            ImporteImpuestos = linea.ImporteImpuestos,
            ListaImpuestos = lista,
            VerPrecioConImpuestos = true
        };
    }
}

/// <summary>Error funcional del restaurante con su código de estado HTTP.</summary>
public class RestauranteException(string message, int status = StatusCodes.Status400BadRequest) : Exception(message)
{
    /// <summary>
    /// HTTP status returned to the client; 400 unless the thrower supplies another.
    /// </summary>
    public int Status { get; } = status;
}
