/*
 * Turns a Banorte BXI CSV download into parsed bank movements. Bytes are decoded to text and split
 * into records, the first record is mapped to column positions, and every later record with a
 * readable date and at least one amount becomes a MovimientoBancarioParseado. Rows with no date
 * are skipped silently. Rows with an unreadable date or no amount add a warning, and failures that
 * affect the whole file go to Errores and return early. Each movement's concept text is then
 * searched for a tax ID, tracking key, reference, counterparty name, account and bank, with extra
 * patterns chosen by transaction code, before the period and balance continuity are set.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Parser de la descarga CSV (BXI) del estado de cuenta de Banorte.
/// Los campos van separados por coma y entre comillas,
/// las cantidades usan coma como separador de miles ("2,902.50") y la fecha
/// trae el mes abreviado y un punto ("04-Ago.-2025").
/// </summary>
public static class BanorteEstadoCuentaParser
{
    /// <summary>
    /// Decodifica el archivo descargado del banco: se acepta UTF-8 (con o sin BOM).
    /// Se intenta UTF-8 estricto y, si los bytes no son UTF-8 válido, se cae a Latin-1.
    /// </summary>
    public static ResultadoParseoEstadoCuenta Parsear(byte[] contenido)
    {
        // Decoding comes first, so a null or empty array becomes an empty string and ends as the
        // "file is empty" error in the text overload.
        return Parsear(DecodificarTexto(contenido));
    }

    /// <summary>
    /// Public so the format detector can decode once and hand the same text to either parser.
    /// </summary>
    public static string DecodificarTexto(byte[] contenido)
    {
        if (contenido == null || contenido.Length == 0)
        {
            return string.Empty;
        }
        // These three bytes are the UTF-8 byte order mark; they are skipped so the mark is not
        // carried into the first header cell.
        if (contenido.Length >= 3 && contenido[0] == 0xEF && contenido[1] == 0xBB && contenido[2] == 0xBF)
        {
            // After a BOM the default UTF8 encoding is used, which replaces invalid bytes instead
            // of throwing, so the Latin-1 fallback never applies on this path.
            return Encoding.UTF8.GetString(contenido, 3, contenido.Length - 3);
        }

        try
        {
            // The strict decoder throws on any invalid byte, and that exception is the signal to
            // fall back. For example, a lone 0xE9 byte for é in a Latin-1 export fails here and is
            // then read as é below.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(contenido);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this branch cannot fail; a file in some
            // other encoding is read with wrong characters rather than producing an error.
            return Encoding.Latin1.GetString(contenido);
        }
    }

    /// <summary>
    /// Never throws for bad content: fatal problems go to Errores and per-row problems go to
    /// Advertencias, and every path returns the result object.
    /// </summary>
    public static ResultadoParseoEstadoCuenta Parsear(string texto)
    {
        var resultado = new ResultadoParseoEstadoCuenta
        {
            FormatoDetectado = "Banorte CSV"
        };

        if (string.IsNullOrWhiteSpace(texto))
        {
            resultado.Errores.Add("El archivo está vacío");
            return resultado;
        }

        var registros = ParseoComun.LeerRegistrosCsv(texto);
        if (registros.Count == 0)
        {
            resultado.Errores.Add("El archivo no contiene renglones");
            return resultado;
        }

        // Record 0 is always taken as the header, with no search further down, unlike the Inbursa
        // parser.
        var columnas = MapearEncabezado(registros[0]);
        if (columnas == null)
        {
            resultado.Errores.Add("No se encontró el encabezado esperado del CSV de Banorte (Fecha, Movimiento, Cód. Trans., Concepto, Retiros, Depósitos, Saldos)");
            return resultado;
        }

        for (var indice = 1; indice < registros.Count; indice++)
        {
            var numeroLinea = indice + 1;
            var campos = registros[indice];

            // Returns null both when the header lacked the column and when a short row has fewer
            // fields than that position, so optional columns can be absent without index errors.
            string? Campo(string nombre) =>
                columnas.TryGetValue(nombre, out var posicion) && posicion < campos.Count ? campos[posicion]?.Trim() : null;

            var textoFecha = Campo("fecha");
            // A blank date marks a filler row, such as an empty line, and it is dropped without a
            // warning.
            if (string.IsNullOrWhiteSpace(textoFecha))
            {
                continue;
            }
            if (!TryParseFecha(textoFecha, out var fecha))
            {
                resultado.Advertencias.Add($"Línea {numeroLinea}: no se pudo interpretar la fecha \"{textoFecha}\", se omitió el renglón");
                continue;
            }

            // Both amounts coming back null drops the row, so every kept movement has a
            // withdrawal, a deposit or both.
            var retiro = ParseoComun.ParseImporte(Campo("retiros"));
            var deposito = ParseoComun.ParseImporte(Campo("depositos"));
            if (retiro == null && deposito == null)
            {
                resultado.Advertencias.Add($"Línea {numeroLinea}: el renglón no tiene retiro ni depósito, se omitió");
                continue;
            }

            // The TryParse result is ignored: a missing or non-numeric code leaves codigo at 0,
            // which matches no case in ExtraerSenales.
            int.TryParse(Campo("codigo") ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codigo);
            // EsCheque is true when a cheque column exists and holds any non-blank text; without
            // that column it is always false.
            var movimiento = new MovimientoBancarioParseado
            {
                NumeroLinea = numeroLinea,
                NumeroMovimiento = Campo("movimiento"),
                Fecha = fecha,
                CodigoTransaccion = codigo,
                Concepto = Campo("concepto") ?? string.Empty,
                Retiro = retiro,
                Deposito = deposito,
                Saldo = ParseoComun.ParseImporte(Campo("saldos")),
                EsCheque = !string.IsNullOrWhiteSpace(Campo("cheque"))
            };

            // Must run after Concepto is set, because every pattern reads from it.
            ExtraerSenales(movimiento);
            resultado.Movimientos.Add(movimiento);
        }

        // When every row was skipped, the result holds only this error, with no period and no
        // continuity check.
        if (resultado.Movimientos.Count == 0)
        {
            resultado.Errores.Add("No se pudo interpretar ningún movimiento del archivo");
            return resultado;
        }

        // Min and Max are used rather than the first and last rows, so the period is right
        // whichever order the file lists the rows in.
        resultado.PeriodoInicio = resultado.Movimientos.Min(x => x.Fecha);
        resultado.PeriodoFin = resultado.Movimientos.Max(x => x.Fecha);
        ParseoComun.ValidarContinuidadDeSaldos(resultado);

        return resultado;
    }

    /// <summary>
    /// Generic patterns (RFC, tracking key, reference) run on every row; the transaction code then
    /// picks the format-specific patterns, and folios are collected last for all rows.
    /// </summary>
    private static void ExtraerSenales(MovimientoBancarioParseado mov)
    {
        var concepto = mov.Concepto ?? string.Empty;

        // Only the first match counts; the label's dots, spaces and colon are optional, so "R.F.C.
        // ABC123456XY9" and "RFC:ABC123456XY9" both yield ABC123456XY9.
        var matchRfc = RegexRfc.Match(concepto);
        if (matchRfc.Success)
        {
            mov.RfcDetectado = matchRfc.Groups[1].Value;
        }

        var matchRastreo = RegexCveRastreo.Match(concepto);
        if (matchRastreo.Success)
        {
            mov.CveRastreo = matchRastreo.Groups[1].Value;
        }

        var matchReferencia = RegexReferencia.Match(concepto);
        if (matchReferencia.Success)
        {
            mov.Referencia = matchReferencia.Groups[1].Value;
        }

        // Any code not listed here gets only the generic signals.
        switch (mov.CodigoTransaccion)
        {
            case 3:
                // The name is the lazy text between "DEL CLIENTE" and "DE LA CLABE", with inner
                // runs of spaces collapsed.
                AsignarSiCoincide(RegexClienteSpei, concepto, v => mov.NombreDetectado = LimpiarNombre(v));
                AsignarSiCoincide(RegexClabeSpei, concepto, v => mov.CuentaContraparte = v);
                AsignarSiCoincide(RegexBancoSpei, concepto, v => mov.BancoContraparte = v.Trim());
                break;

            case 263:
                AsignarSiCoincide(RegexCuentaTerceros, concepto, v => mov.CuentaContraparte = v);
                break;

            case 6:
                AsignarSiCoincide(RegexCtaCheque, concepto, v => mov.CuentaContraparte = v);
                // A cheque number becomes the reference only when no REFERENCIA was found, and its
                // leading zeros are dropped, e.g. "NO. CHEQUE 0001234" gives 1234.
                if (string.IsNullOrEmpty(mov.Referencia))
                {
                    AsignarSiCoincide(RegexNumCheque, concepto, v => mov.Referencia = v.TrimStart('0'));
                }
                break;

            case 511:
                AsignarSiCoincide(RegexBeneficiario, concepto, v => mov.NombreDetectado = LimpiarNombre(v));
                AsignarSiCoincide(RegexCtaClabeSalida, concepto, v => mov.CuentaContraparte = v);
                AsignarSiCoincide(RegexBancoSalida, concepto, v => mov.BancoContraparte = v.Trim());
                break;

            case 791:
                AsignarSiCoincide(RegexALaCuenta, concepto, v => mov.CuentaContraparte = v);
                break;
        }

        // Runs for every row whatever the code, adding into the movement's FoliosDetectados
        // collection.
        ParseoComun.ExtraerFolios(concepto, mov.FoliosDetectados);
    }

    private static void AsignarSiCoincide(Regex regex, string texto, Action<string> asignar)
    {
        var match = regex.Match(texto);
        // A match whose first group is blank is ignored, so the field keeps its previous value.
        if (match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value))
        {
            asignar(match.Groups[1].Value);
        }
    }

    /// <summary>
    /// Collapses runs of two or more whitespace characters into one space and trims, e.g. "ABC
    /// DEF " becomes "ABC DEF".
    /// </summary>
    private static string LimpiarNombre(string valor)
    {
        return RegexEspacios.Replace(valor, " ").Trim();
    }

    /// <summary>
    /// Tries the bank's abbreviated-month form first and falls back to numeric layouts; on false,
    /// fecha is left at default.
    /// </summary>
    private static bool TryParseFecha(string texto, out DateTime fecha)
    {
        fecha = default;
        var limpio = texto.Trim();

        // El mes viene abreviado y con un punto: "04-Ago.-2025" / "28-Jul.-2025"
        var matchBancario = RegexFecha.Match(limpio);
        if (matchBancario.Success)
        {
            var abreviatura = matchBancario.Groups[2].Value;
            // The month word is cut to three letters and stripped of accents before lookup, so
            // "Ago" and "Agosto" both map to 8 and "Sept" maps to 9.
            var tres = abreviatura.Length >= 3 ? abreviatura[..3] : abreviatura;
            if (Meses.TryGetValue(ParseoComun.QuitarAcentos(tres), out var mes)
                && int.TryParse(matchBancario.Groups[1].Value, out var dia)
                && int.TryParse(matchBancario.Groups[3].Value, out var anio))
            {
                // Numbers that form no real date, such as 31-Feb.-2025, throw here and return
                // false without trying the numeric layouts.
                try
                {
                    fecha = new DateTime(anio, mes, dia);
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
            }
        }

        // Reached when the text is not in the month-word shape or the month is unknown; only these
        // three layouts are accepted, e.g. "04/08/2025" is 4 August.
        return DateTime.TryParseExact(limpio, new[] { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);
    }

    /// <summary>
    /// Returns null unless fecha, concepto, retiros and depositos are all present, so movimiento,
    /// codigo, saldos and cheque are optional. A repeated header keeps its last position.
    /// </summary>
    private static Dictionary<string, int>? MapearEncabezado(List<string> encabezados)
    {
        var mapa = new Dictionary<string, int>();
        for (var indice = 0; indice < encabezados.Count; indice++)
        {
            var normal = ParseoComun.NormalizarEncabezado(encabezados[indice]);
            if (normal == "fecha")
            {
                mapa["fecha"] = indice;
            }
            else if (normal == "movimiento")
            {
                mapa["movimiento"] = indice;
            }
            else if (normal.StartsWith("cod") && normal.Contains("trans"))
            {
                // Any normalized header starting with "cod" and containing "trans" counts, so
                // small variants of the transaction-code heading still match.
                mapa["codigo"] = indice;
            }
            else if (normal == "concepto")
            {
                mapa["concepto"] = indice;
            }
            else if (normal == "retiros" || normal == "retiro")
            {
                mapa["retiros"] = indice;
            }
            else if (normal == "depositos" || normal == "deposito")
            {
                mapa["depositos"] = indice;
            }
            else if (normal == "saldos" || normal == "saldo")
            {
                mapa["saldos"] = indice;
            }
            else if (normal == "cheque")
            {
                mapa["cheque"] = indice;
            }
        }

        return new[] { "fecha", "concepto", "retiros", "depositos" }.All(mapa.ContainsKey) ? mapa : null;
    }

    /// <summary>
    /// Keys are three-letter month abbreviations without accents, compared ignoring case, so "AGO"
    /// and "ago" both match.
    /// </summary>
    private static readonly Dictionary<string, int> Meses = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ene"] = 1, ["feb"] = 2, ["mar"] = 3, ["abr"] = 4, ["may"] = 5, ["jun"] = 6,
        ["jul"] = 7, ["ago"] = 8, ["sep"] = 9, ["oct"] = 10, ["nov"] = 11, ["dic"] = 12
    };

    /// <summary>
    /// The whole string must be a day, a month word of 3 to 12 letters with an optional dot, and a
    /// four-digit year, separated by slashes or hyphens.
    /// </summary>
    private static readonly Regex RegexFecha = new(@"^(\d{1,2})[/\-]([A-Za-zÁÉÍÓÚáéíóúñÑ]{3,12})\.?[/\-](\d{4})$", RegexOptions.Compiled);
    /// <summary>
    /// Case-sensitive, so a lower-case label or ID is not found.
    /// </summary>
    private static readonly Regex RegexRfc = new(@"R\.?\s*F\.?\s*C\.?\s*[.:]?\s*([A-ZÑ&]{3,4}\d{6}[A-Z0-9]{2,3})", RegexOptions.Compiled);
    /// <summary>
    /// The lazy group stops at the first "DE LA CLABE", so the name never includes the account
    /// text.
    /// </summary>
    private static readonly Regex RegexClienteSpei = new(@"DEL CLIENTE\s+(.*?)\s+DE LA CLABE", RegexOptions.Compiled);
    private static readonly Regex RegexBeneficiario = new(@"BENEF:\s*(.*?)\s*\(DATO", RegexOptions.Compiled);
    private static readonly Regex RegexClabeSpei = new(@"DE LA CLABE\s+(\d{10,18})", RegexOptions.Compiled);
    private static readonly Regex RegexCuentaTerceros = new(@"DE LA CUENTA\s+(\d{6,18})", RegexOptions.Compiled);
    private static readonly Regex RegexCtaClabeSalida = new(@"CTA/CLABE:\s*(\d{10,18})", RegexOptions.Compiled);
    private static readonly Regex RegexALaCuenta = new(@"A LA CUENTA:\s*(\d{6,18})", RegexOptions.Compiled);
    private static readonly Regex RegexCtaCheque = new(@"CTA\.?\s+(\d{6,18})", RegexOptions.Compiled);
    private static readonly Regex RegexNumCheque = new(@"NO\.\s*CHEQUE\s+(\d{4,12})", RegexOptions.Compiled);
    /// <summary>
    /// The bank name after the BCO number must be followed by two or more spaces; if no such run
    /// follows it, nothing matches.
    /// </summary>
    private static readonly Regex RegexBancoSpei = new(@"BCO:\s*0*\d{1,4}\s+([A-ZÁÉÍÓÚÜÑ][A-ZÁÉÍÓÚÜÑ ]*?)\s{2,}", RegexOptions.Compiled);
    /// <summary>
    /// Captures the run of upper-case words just before "HORA LIQ", starting after a whitespace
    /// character.
    /// </summary>
    private static readonly Regex RegexBancoSalida = new(@"\s([A-ZÁÉÍÓÚÜÑ][A-ZÁÉÍÓÚÜÑ ]+?)\s+HORA LIQ", RegexOptions.Compiled);
    private static readonly Regex RegexCveRastreo = new(@"CVE\s*RAST(?:REO)?\s*:?\s*([A-Z0-9\-]{6,40})", RegexOptions.Compiled);
    private static readonly Regex RegexReferencia = new(@"REFERENCIA:\s*(\d{4,12})", RegexOptions.Compiled);
    private static readonly Regex RegexEspacios = new(@"\s{2,}", RegexOptions.Compiled);
}
