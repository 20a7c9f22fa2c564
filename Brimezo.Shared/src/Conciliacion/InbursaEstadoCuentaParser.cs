/*
 * Reads Inbursa statements either from the "Movimientos" sheet of an xlsx file or from CSV text,
 * and turns both into the same list of movements. The CSV path wraps each text field in a cell, so
 * both paths meet in ParsearFilas. That method finds the header, reads each cell as a number or as
 * text, skips control rows and rows it cannot read, and builds the movements. Concept and detail
 * are joined into one text, and the detail is split on '|' to pick out an 18-digit account, a bank
 * and a counterparty name. The period and balance continuity are then set as in the Banorte
 * parser.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Parser del estado de cuenta de Inbursa en sus dos formas de descarga:
/// el archivo .xlsx del estado de cuenta (hoja "Movimientos", columnas
/// Fecha / Referencia / Concepto / Detalle / Cargo / Abono / Saldo) y su
/// exportación a CSV. En Inbursa cargos y abonos van en columnas separadas, así
/// que no hay signo que interpretar: retiro y depósito salen directo.
/// </summary>
public static class InbursaEstadoCuentaParser
{
    /// <summary>
    /// Written into FormatoDetectado so the caller can tell which path read the file.
    /// </summary>
    private const string FormatoXlsx = "Inbursa xlsx";
    private const string FormatoCsv = "Inbursa CSV";

    /// <summary>
    /// Exactly eighteen digits between word breaks, the length of a CLABE; shorter account numbers
    /// are not taken.
    /// </summary>
    private static readonly Regex RegexClabe = new(@"\b(\d{18})\b", RegexOptions.Compiled);
    /// <summary>
    /// The whole segment must be letters, accented letters, &amp;, dot, hyphen or space, at least
    /// five characters long, so any digit rules it out.
    /// </summary>
    private static readonly Regex RegexNombre = new(@"^[A-Za-zÁÉÍÓÚÜÑáéíóúüñ&\.\- ]{5,}$", RegexOptions.Compiled);
    private static readonly Regex RegexEspacios = new(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Compared with StartsWith against the upper-cased segment; a name-like segment that starts
    /// with one of these is taken as the bank, not the person.
    /// </summary>
    private static readonly string[] PrefijosBanco = new[]
    {
        "BANORTE", "BANAME", "BBVA", "SANTANDER", "HSBC", "SCOTIA", "BANREGIO", "INBURSA",
        "BANCO", "BANKAOOL", "AZTECA", "BANBAJIO", "AFIRME", "STP", "MERCADO PAGO"
    };

    /// <summary>
    /// Parsea la hoja "Movimientos" del .xlsx descargado, que es el formato en
    /// que Inbursa entrega el estado de cuenta.
    /// </summary>
    public static ResultadoParseoEstadoCuenta ParsearXlsx(byte[] contenido)
    {
        List<List<CeldaXlsx>> filas;
        // Only InvalidDataException and XmlException become an error result; any other exception
        // from the reader reaches the caller.
        try
        {
            filas = LectorXlsxMinimo.LeerHoja(contenido, "Movimientos");
        }
        catch (Exception excepcion) when (excepcion is InvalidDataException or System.Xml.XmlException)
        {
            return new ResultadoParseoEstadoCuenta
            {
                FormatoDetectado = FormatoXlsx,
                Errores = { $"No se pudo leer el archivo de Excel: {excepcion.Message}" }
            };
        }

        return ParsearFilas(filas, FormatoXlsx);
    }

    public static ResultadoParseoEstadoCuenta ParsearCsv(string texto)
    {
        // Every CSV field becomes a text-only cell with Numero null, so amounts, dates and
        // references go through the text branches of the cell readers.
        var filas = ParseoComun.LeerRegistrosCsv(texto)
            .Select(registro => registro.Select(campo => new CeldaXlsx { Texto = campo }).ToList())
            .ToList();

        return ParsearFilas(filas, FormatoCsv);
    }

    private static ResultadoParseoEstadoCuenta ParsearFilas(List<List<CeldaXlsx>> filas, string formato)
    {
        var resultado = new ResultadoParseoEstadoCuenta
        {
            FormatoDetectado = formato
        };

        if (filas.Count == 0)
        {
            resultado.Errores.Add("El archivo no contiene renglones");
            return resultado;
        }

        // The header may sit on any of the first ten rows, and data is read from the row after it.
        var (columnas, renglonEncabezado) = BuscarEncabezado(filas);
        if (columnas == null)
        {
            resultado.Errores.Add("No se encontró el encabezado esperado de Inbursa (Fecha, Referencia, Concepto, Detalle, Cargo, Abono, Saldo)");
            return resultado;
        }

        for (var indice = renglonEncabezado + 1; indice < filas.Count; indice++)
        {
            var numeroLinea = indice + 1;
            var campos = filas[indice];

            // Returns an empty cell rather than null for a missing column or a short row, so
            // callers can read Texto and Numero directly.
            CeldaXlsx Campo(string nombre) =>
                columnas.TryGetValue(nombre, out var posicion) && posicion < campos.Count ? campos[posicion] : new CeldaXlsx();

            var concepto = (Campo("concepto").Texto ?? string.Empty).Trim();
            var cargo = ParseImporteCelda(Campo("cargo"));
            var abono = ParseImporteCelda(Campo("abono"));

            // Amounts are checked before the date, so control rows never produce date warnings. A
            // blank concept, or one containing BALANCE INICIAL, is skipped silently; any other
            // concept gets a warning that quotes it.
            if (cargo == null && abono == null)
            {
                // Renglones de control de la hoja sin movimiento (por ejemplo "BALANCE INICIAL").
                if (!concepto.Contains("BALANCE INICIAL", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(concepto))
                {
                    resultado.Advertencias.Add($"Línea {numeroLinea}: el renglón no tiene cargo ni abono, se omitió (\"{concepto}\")");
                }
                continue;
            }

            // Only rows that have an amount reach this check, so a bad date on a real movement
            // always produces a warning.
            if (!TryParseFecha(Campo("fecha"), out var fecha))
            {
                resultado.Advertencias.Add($"Línea {numeroLinea}: no se pudo interpretar la fecha, se omitió el renglón");
                continue;
            }

            var detalle = LimpiarTexto(Campo("detalle").Texto);
            // For example, concept "TRANSFERENCIA" and detail "A | B" give "TRANSFERENCIA | A |
            // B", which serves as both Concepto and TextoUnicidad.
            var textoCompleto = string.IsNullOrWhiteSpace(detalle) ? concepto : $"{concepto} | {detalle}";

            // CodigoTransaccion is fixed at 0 because this format has no code column, and EsCheque
            // depends on the word CHEQUE in the concept.
            var movimiento = new MovimientoBancarioParseado
            {
                NumeroLinea = numeroLinea,
                NumeroMovimiento = LeerReferencia(Campo("referencia")),
                Fecha = fecha,
                CodigoTransaccion = 0,
                Concepto = textoCompleto,
                Retiro = cargo,
                Deposito = abono,
                Saldo = ParseImporteCelda(Campo("saldo")),
                EsCheque = concepto.Contains("CHEQUE", StringComparison.OrdinalIgnoreCase),
                TextoUnicidad = textoCompleto
            };

            // The cleaned detail is passed on its own, because Concepto now also holds the concept
            // text and an extra separator.
            ExtraerSenales(movimiento, detalle);
            resultado.Movimientos.Add(movimiento);
        }

        if (resultado.Movimientos.Count == 0)
        {
            resultado.Errores.Add("No se pudo interpretar ningún movimiento del archivo");
            return resultado;
        }

        resultado.PeriodoInicio = resultado.Movimientos.Min(x => x.Fecha);
        resultado.PeriodoFin = resultado.Movimientos.Max(x => x.Fecha);
        ParseoComun.ValidarContinuidadDeSaldos(resultado);

        return resultado;
    }

    /// <summary>
    /// En el xlsx el encabezado no está forzosamente en el primer renglón, así que
    /// se busca el primero de los primeros renglones donde aparecen las columnas
    /// indispensables.
    /// </summary>
    private static (Dictionary<string, int>? columnas, int renglon) BuscarEncabezado(List<List<CeldaXlsx>> filas)
    {
        // At most ten rows are scanned; each row gets a fresh map, so columns from different rows
        // are never combined.
        for (var indice = 0; indice < Math.Min(filas.Count, 10); indice++)
        {
            var mapa = new Dictionary<string, int>();
            for (var posicion = 0; posicion < filas[indice].Count; posicion++)
            {
                var normal = ParseoComun.NormalizarEncabezado(filas[indice][posicion].Texto);
                if (normal == "fecha")
                {
                    mapa["fecha"] = posicion;
                }
                else if (normal == "referencia")
                {
                    mapa["referencia"] = posicion;
                }
                else if (normal == "concepto")
                {
                    mapa["concepto"] = posicion;
                }
                else if (normal == "detalle")
                {
                    mapa["detalle"] = posicion;
                }
                else if (normal == "cargo")
                {
                    mapa["cargo"] = posicion;
                }
                else if (normal == "abono")
                {
                    mapa["abono"] = posicion;
                }
                else if (normal == "saldo")
                {
                    mapa["saldo"] = posicion;
                }
            }

            // Referencia, detalle and saldo are optional; the first row that holds all four
            // required names wins.
            if (new[] { "fecha", "concepto", "cargo", "abono" }.All(mapa.ContainsKey))
            {
                return (mapa, indice);
            }
        }

        // The -1 always comes with null and is never used as an index, since the caller stops on
        // null.
        return (null, -1);
    }

    /// <summary>
    /// Scans the detail segments in order, and the first match sets each field; folios are then
    /// collected from the joined concept.
    /// </summary>
    private static void ExtraerSenales(MovimientoBancarioParseado mov, string? detalle)
    {
        if (!string.IsNullOrWhiteSpace(detalle))
        {
            var segmentos = detalle
                .Split('|')
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();

            foreach (var segmento in segmentos)
            {
                var matchClabe = RegexClabe.Match(segmento);
                // Only the first segment with an 18-digit number sets the account, and the bank is
                // taken from the rest of that same segment.
                if (matchClabe.Success && mov.CuentaContraparte == null)
                {
                    mov.CuentaContraparte = matchClabe.Groups[1].Value;
                    // The bank is what remains of the segment once the number is removed, with
                    // spaces collapsed and edge spaces, hyphens and colons trimmed, e.g. "BANCO
                    // DEMO - " plus the digits gives "BANCO DEMO". Remainders shorter than three
                    // characters are dropped.
                    var banco = (LimpiarTexto(segmento.Replace(matchClabe.Groups[1].Value, string.Empty)) ?? string.Empty)
                        .Trim(' ', '-', ':');
                    if (banco.Length >= 3 && mov.BancoContraparte == null)
                    {
                        mov.BancoContraparte = banco;
                    }
                    continue;
                }

                // A name also needs at least one space, so a single word such as "TRANSFERENCIA"
                // never qualifies.
                if (mov.NombreDetectado == null && RegexNombre.IsMatch(segmento) && segmento.Contains(' '))
                {
                    var mayusculas = segmento.ToUpperInvariant();
                    if (PrefijosBanco.Any(prefijo => mayusculas.StartsWith(prefijo)))
                    {
                        // Fills the bank only if none was set yet, and leaves the name free for a
                        // later segment.
                        mov.BancoContraparte ??= LimpiarTexto(segmento);
                    }
                    else
                    {
                        mov.NombreDetectado = LimpiarTexto(segmento);
                    }
                }
            }
        }

        // Runs even when there is no detail, and it reads the joined text, so folios in either
        // column are found.
        ParseoComun.ExtraerFolios(mov.Concepto, mov.FoliosDetectados);
    }

    /// <summary>
    /// En el xlsx la Referencia llega como número; en el CSV como texto. Un número
    /// se lee sin parte decimal, que en esta celda no tiene sentido.
    /// </summary>
    private static string? LeerReferencia(CeldaXlsx celda)
    {
        if (celda.Numero.HasValue)
        {
            // The "0" format drops any fraction by rounding, e.g. 123456.0 becomes "123456".
            return celda.Numero.Value.ToString("0", CultureInfo.InvariantCulture);
        }
        var texto = celda.Texto?.Trim();
        return string.IsNullOrWhiteSpace(texto) ? null : texto;
    }

    /// <summary>
    /// Numeric cells are rounded to two decimals (1500.004 becomes 1500.00), and a zero becomes
    /// null, so a 0 in Cargo or Abono counts as no amount. Text cells go through the shared amount
    /// parser.
    /// </summary>
    private static decimal? ParseImporteCelda(CeldaXlsx celda)
    {
        if (celda.Numero.HasValue)
        {
            var importe = decimal.Round((decimal)celda.Numero.Value, 2);
            return importe == 0m ? null : importe;
        }
        return ParseoComun.ParseImporte(celda.Texto);
    }

    private static bool TryParseFecha(CeldaXlsx celda, out DateTime fecha)
    {
        fecha = default;

        // El xlsx entrega la fecha como serial de Excel; sólo se toma la parte de fecha.
        if (celda.Numero.HasValue
            // 20,000 equivale a ~1954 y 80,000 a ~2119.
            && celda.Numero.Value > 20_000d && celda.Numero.Value < 80_000d)
        {
            // .Date drops any time fraction in the serial.
            fecha = DateTime.FromOADate(celda.Numero.Value).Date;
            return true;
        }

        var texto = celda.Texto?.Trim();
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        // The exact day-first layouts are tried first, so "04/08/2025" means 4 August; the time in
        // the first layout is discarded.
        if (DateTime.TryParseExact(texto,
                new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
        {
            fecha = fecha.Date;
            return true;
        }

        // The last resort accepts any invariant-culture layout, which reads slashes month first,
        // e.g. "08/13/2025" fails the layouts above and becomes 13 August here.
        if (DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha))
        {
            fecha = fecha.Date;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null for null or blank input; callers rely on that null to test whether the text is
    /// missing.
    /// </summary>
    private static string? LimpiarTexto(string? valor)
    {
        return string.IsNullOrWhiteSpace(valor)
            ? null
            : RegexEspacios.Replace(valor, " ").Trim();
    }
}
