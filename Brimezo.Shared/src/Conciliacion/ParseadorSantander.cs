/*
 * Holds the result types of a bank-statement parse and the shared helpers that fill them.
 * ParseoComun splits CSV text into records and normalizes header text. It turns amount text into
 * decimals, pulls invoice folios out of free text, and finally walks the parsed movements in order
 * to derive the opening and closing balances and warn where balances break. Each movement is a
 * MovimientoBancarioParseado collected into one ResultadoParseoEstadoCuenta, whose totals are
 * computed from that list.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Errores and Advertencias are kept apart: only errors, or an empty movement list, make EsValido
/// false, while balance gaps are added as warnings.
/// </summary>
public class ResultadoParseoEstadoCuenta
{
    public string? FormatoDetectado { get; set; }
    public decimal? SaldoInicialCalculado { get; set; }
    public decimal? SaldoFinal { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFin { get; set; }
    public List<MovimientoBancarioParseado> Movimientos { get; set; } = new();
    public List<string> Advertencias { get; set; } = new();
    public List<string> Errores { get; set; } = new();
    public bool EsValido => Errores.Count == 0 && Movimientos.Count > 0;
    public int TotalDepositos => Movimientos.Count(m => m.Deposito.HasValue);
    public int TotalRetiros => Movimientos.Count(m => m.Retiro.HasValue);
    /// <summary>
    /// The totals and sums are recomputed from Movimientos on every read, so they always reflect
    /// the current list.
    /// </summary>
    public decimal SumaDepositos => Movimientos.Where(m => m.Deposito.HasValue).Sum(m => m.Deposito!.Value);
    public decimal SumaRetiros => Movimientos.Where(m => m.Retiro.HasValue).Sum(m => m.Retiro!.Value);
}

public class MovimientoBancarioParseado
{
    public int NumeroLinea { get; set; }
    public string? NumeroMovimiento { get; set; }
    public DateTime Fecha { get; set; }
    public int CodigoTransaccion { get; set; }
    public string? Concepto { get; set; }
    public decimal? Retiro { get; set; }
    public decimal? Deposito { get; set; }
    public decimal? Saldo { get; set; }
    public bool EsCheque { get; set; }
    public string? RfcDetectado { get; set; }
    public string? NombreDetectado { get; set; }
    public string? CveRastreo { get; set; }
    public string? Referencia { get; set; }
    public string? CuentaContraparte { get; set; }
    public string? BancoContraparte { get; set; }
    public List<string> FoliosDetectados { get; set; } = new();
    public string? TextoUnicidad { get; set; }
}

internal static class ParseoComun
{
    /// <summary>
    /// Matches an uppercase A, three to six digits, a Y and one to six more digits as a whole word.
    /// There is no IgnoreCase option, so "a123" is not a folio.
    /// </summary>
    private static readonly Regex RegexFolioCompuesto = new(
        @"\bA(\d{3,6})Y(\d{1,6})\b",
        RegexOptions.Compiled);

    private static readonly Regex RegexFolioSimple = new(
        @"\bA(\d{3,6})\b",
        RegexOptions.Compiled);

    // Captura folios con y sin dígitos compuestos, normaliza el completo en cada forma observada.
    internal static void ExtraerFolios(string texto, List<string> folios)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return;
        }

        // The folios list is only appended to, never cleared, so entries already present from the
        // caller also count when removing duplicates.
        var rangosCubiertosPorCompuesto = new List<(int inicio, int fin)>();

        foreach (Match match in RegexFolioCompuesto.Matches(texto))
        {
            string parteAnterior = match.Groups[1].Value;
            string parteActual = match.Groups[2].Value;

            Agregar("A" + parteAnterior);

            // When the second part is shorter, it replaces the tail of the first. "A1234Y56"
            // yields A1234 and A1256, while "A123Y456" yields A123 and A456.
            if (parteActual.Length < parteAnterior.Length)
            {
                Agregar("A" + parteAnterior[..^parteActual.Length] + parteActual);
            }
            else
            {
                Agregar("A" + parteActual);
            }

            // Marca el rango del folio compuesto para no volver a extraer su mitad con RegexFolioSimple.
            rangosCubiertosPorCompuesto.Add((match.Index, match.Index + match.Length));
        }

        foreach (Match match in RegexFolioSimple.Matches(texto))
        {
            // Any simple match that starts inside a compound match's span is skipped.
            bool yaCubiertoPorCompuesto = rangosCubiertosPorCompuesto
                .Any(r => match.Index >= r.inicio && match.Index < r.fin);

            if (yaCubiertoPorCompuesto)
            {
                continue;
            }

            Agregar("A" + match.Groups[1].Value);
        }

        void Agregar(string folio)
        {
            // Order of first appearance is kept, and repeats are dropped by exact string
            // comparison.
            if (!folios.Contains(folio))
            {
                folios.Add(folio);
            }
        }
    }

    // Valida secuencia: saldo_anterior + deposito - retiro == saldo_actual.
    internal static void ValidarContinuidadDeSaldos(ResultadoParseoEstadoCuenta resultado)
    {
        if (resultado.Movimientos.Count == 0)
        {
            return;
        }

        // This is simply the first movement, whether or not it has a balance. If it has none, no
        // opening balance is derived and comparisons start at the first movement that has one.
        var primeroConSaldo = resultado.Movimientos[0];

        if (primeroConSaldo.Saldo.HasValue)
        {
            // The first movement's own amounts are undone. A balance of 1150 after a deposit of
            // 200 gives an opening balance of 950.
            resultado.SaldoInicialCalculado =
                primeroConSaldo.Saldo.Value
                - (primeroConSaldo.Deposito ?? 0m)
                + (primeroConSaldo.Retiro ?? 0m);
        }

        decimal? saldoAnterior = primeroConSaldo.Saldo;

        for (int i = 1; i < resultado.Movimientos.Count; i++)
        {
            var mov = resultado.Movimientos[i];

            // A movement without a balance is neither checked nor used as the base. The next
            // movement with a balance is compared with the last known balance plus only its own
            // amounts.
            if (saldoAnterior.HasValue && mov.Saldo.HasValue)
            {
                decimal saldoEsperado = saldoAnterior.Value + (mov.Deposito ?? 0m) - (mov.Retiro ?? 0m);

                // Tolerance is one cent. Example: 1000 + 200 − 50 gives an expected 1150; a file
                // value of 1149.99 passes, while 1149.98 adds a warning.
                if (Math.Abs(saldoEsperado - mov.Saldo.Value) > 0.01m)
                {
                    resultado.Advertencias.Add(
                        $"Línea {mov.NumeroLinea}: el saldo no es continuo (esperado {saldoEsperado:N2}, " +
                        $"el archivo dice {mov.Saldo.Value:N2}); puede haber renglones o meses faltantes");
                }
            }

            if (mov.Saldo.HasValue)
            {
                saldoAnterior = mov.Saldo;
            }
        }

        // Null when no movement has a balance. The check relies on Movimientos being in the order
        // the file lists them.
        resultado.SaldoFinal = resultado.Movimientos.LastOrDefault(m => m.Saldo.HasValue)?.Saldo;
    }

    internal static decimal? ParseImporte(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        // "$1,234.50" becomes "1234.50". Removing every comma assumes a dot is the decimal
        // separator.
        string limpio = texto.Replace("$", string.Empty).Replace(",", string.Empty).Trim();

        // Paréntesis indican importe negativo en algunos reportes exportados
        bool negativo = limpio.StartsWith("(") && limpio.EndsWith(")");
        if (negativo)
        {
            // Every leading and trailing parenthesis is trimmed, so "(1234.50)" parses as
            // −1234.50.
            limpio = limpio.Trim('(', ')');
        }

        // Invariant culture with NumberStyles.Number; text that still does not parse gives null
        // rather than throwing.
        if (decimal.TryParse(limpio, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor))
        {
            return negativo ? -valor : valor;
        }

        return null;
    }

    internal static string QuitarAcentos(string texto)
    {
        // FormD splits each accented letter into its base letter and combining marks. Dropping the
        // NonSpacingMark characters turns "Depósito" into "Deposito" and "Ñ" into "N"; the result
        // is then recomposed.
        string normalizado = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);
        foreach (char c in normalizado)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    internal static string NormalizarEncabezado(string? valor)
    {
        // Example: " No. Cuenta " loses accents and case to " no. cuenta ", then its dots to " no
        // cuenta ", then its outer spaces to "no cuenta". Inner spaces remain.
        return QuitarAcentos(valor ?? string.Empty).ToLowerInvariant().Replace(".", string.Empty).Trim();
    }

    /// <summary>
    /// Parsea CSV respetando comillas dobles: un campo entre comillas
    /// puede contener comas y saltos de línea sin romperse en varios
    /// campos o registros. Los registros sin ningún valor se omiten.
    /// </summary>
    internal static List<List<string>> LeerRegistrosCsv(string texto)
    {
        var registros = new List<List<string>>();
        var campos = new List<string>();
        var sb = new StringBuilder();

        void CerrarCampo()
        {
            campos.Add(sb.ToString());
            sb.Clear();
        }

        void CerrarRegistro()
        {
            CerrarCampo();
            // A record whose fields are all blank, such as the one left by a trailing newline, is
            // dropped.
            if (campos.Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                registros.Add(campos);
            }

            campos = new List<string>();
        }

        bool enComillas = false;
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];

            if (enComillas)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote writes one literal quote and skips the second
                    // one.
                    if (i + 1 < texto.Length && texto[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        enComillas = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }

                continue;
            }

            // A quote opens quoted mode anywhere in a field, not only at its start. For example,
            // ab"c,d"e reads as one field, abc,de.
            if (c == '"')
            {
                enComillas = true;
            }
            else if (c == ',')
            {
                CerrarCampo();
            }
            else if (c == '\n')
            {
                // Only LF ends a record. CR is dropped outside quotes but kept inside them, and an
                // unclosed quote carries the rest of the text into one field.
                CerrarRegistro();
            }
            else if (c != '\r')
            {
                sb.Append(c);
            }
        }

        // Closes the last record, since the text may not end with a newline.
        CerrarRegistro();
        return registros;
    }
}
