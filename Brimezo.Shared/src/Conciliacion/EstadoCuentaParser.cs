/*
 * Picks the parser from the bytes alone. An xlsx container goes straight to the Inbursa Excel
 * reader; otherwise the bytes are decoded once, and the first ten CSV records are scanned for a
 * header that identifies Banorte or Inbursa.
 */
namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Punto de entrada único para el estado de cuenta.
///
/// Reconoce los dos formatos con los que llega el estado de cuenta y elige el
/// parser sin que el llamador tenga que decir de cuál son los bytes:
/// - el CSV de descarga de Banorte (BXI), y
/// - el .xlsx de Inbursa (hoja "Movimientos") y su export a CSV.
/// </summary>
public static class EstadoCuentaParser
{
    public static ResultadoParseoEstadoCuenta Parsear(byte[] contenido)
    {
        if (contenido == null || contenido.Length == 0)
        {
            return new ResultadoParseoEstadoCuenta
            {
                Errores = { "El archivo está vacío" }
            };
        }

        // Checked before any text decoding, since xlsx bytes are not CSV.
        if (LectorXlsxMinimo.EsXlsx(contenido))
        {
            return InbursaEstadoCuentaParser.ParsearXlsx(contenido);
        }

        var texto = BanorteEstadoCuentaParser.DecodificarTexto(contenido);
        foreach (var fila in ParseoComun.LeerRegistrosCsv(texto).Take(10))
        {
            var normales = fila.Select(ParseoComun.NormalizarEncabezado).ToHashSet();

            // Banorte is tested first on each row, so a row carrying both sets of names goes to
            // Banorte; the text is already decoded and is passed on, so nothing is decoded twice.
            if (normales.Contains("movimiento") && normales.Any(x => x.StartsWith("cod") && x.Contains("trans")))
            {
                return BanorteEstadoCuentaParser.Parsear(texto);
            }

            if (normales.Contains("referencia") && normales.Contains("cargo") && normales.Contains("abono"))
            {
                return InbursaEstadoCuentaParser.ParsearCsv(texto);
            }
        }

        return new ResultadoParseoEstadoCuenta
        {
            Errores = { "No se reconoció el formato del archivo; se aceptan el CSV de Banorte (BXI) y el estado de cuenta Inbursa en Excel (hoja \"Movimientos\") o su export a CSV" }
        };
    }
}
