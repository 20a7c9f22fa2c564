/*
 * Reads a client's identity, tax regime and registered address from a tax-status PDF. Parse opens
 * the bytes with PdfPig and rebuilds text lines from word positions. ParseText removes accents,
 * unifies line breaks and collapses spaces, then takes each field by regex as the text between its
 * label and the next expected label. Labels are written without accents and matching ignores case,
 * so accented or differently cased labels in the PDF still match. A field that is not found comes
 * back null, and only empty input throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using Page = UglyToad.PdfPig.Content.Page;
using Word = UglyToad.PdfPig.Content.Word;

namespace Brimezo.Shared.Helpers;

public static class CsfPdfParser
{
    public static DTOs.CsfClienteDataDTO Parse(byte[] pdfContent)
    {
        // Null or empty bytes throw before PdfPig is called.
        if (pdfContent == null || pdfContent.Length == 0)
            throw new ArgumentException("El contenido del PDF es requerido.", nameof(pdfContent));

        var text = ExtractText(pdfContent);
        return ParseText(text);
    }

    public static DTOs.CsfClienteDataDTO ParseText(string text)
    {
        // A PDF with no extractable words produces blank text and throws here.
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("No se encontro texto en el PDF.", nameof(text));

        // This must run before any extraction, because the label patterns are built without
        // accents.
        text = NormalizeTextLayout(text);

        // Each field ends where the next label begins. Example: "Nombre (s): JUAN Primer Apellido:
        // PEREZ" gives "JUAN".
        var nombres = ExtractInlineValue(text, "Nombre (s)", "Primer Apellido");
        var primerApellido = ExtractInlineValue(text, "Primer Apellido", "Segundo Apellido");
        var segundoApellido = ExtractInlineValue(
            text,
            "Segundo Apellido",
            FechaInicioOperacionesLabel);
        // FirstValue returns the first non-blank result among alternative label spellings, in the
        // order given.
        var razonSocial = FirstValue(
            ExtractInlineValue(text, "Denominacion o Razon Social", "Regimen Capital"),
            ExtractInlineValue(text, "Denominacion/Razon Social", "Regimen Capital"),
            ExtractInlineValue(text, "Nombre Comercial", "Datos del domicilio registrado"));
        // Blank name parts are skipped. If none are present, the full name falls back to the razón
        // social.
        var nombreCompleto = JoinValues(nombres, primerApellido, segundoApellido);
        if (string.IsNullOrWhiteSpace(nombreCompleto))
            nombreCompleto = razonSocial;

        var regimenDescripcion = ExtractRegimenFiscal(text);

        return new DTOs.CsfClienteDataDTO
        {
            Rfc = ExtractInlineValue(text, "RFC", "CURP"),
            Curp = ExtractInlineValue(text, "CURP", "Nombre (s)"),
            Nombres = nombres,
            PrimerApellido = primerApellido,
            SegundoApellido = segundoApellido,
            NombreCompleto = nombreCompleto,
            RazonSocial = FirstValue(razonSocial, nombreCompleto),
            PersonaMoral = string.IsNullOrWhiteSpace(nombres) && !string.IsNullOrWhiteSpace(razonSocial)
                ? true
                : string.IsNullOrWhiteSpace(nombres) ? null : false,
            RegimenFiscalDescripcion = regimenDescripcion,
            RegimenFiscalCodigo = MapRegimenFiscalCodigo(regimenDescripcion),
            Direccion = ParseDireccion(text)
        };
    }

    private static string ExtractText(byte[] pdfContent)
    {
        var builder = new StringBuilder();
        // The document is disposed when the method returns, after all pages have been read.
        using var document = PdfDocument.Open(pdfContent);
        foreach (var page in document.GetPages())
        {
            foreach (var line in ExtractLines(page))
                builder.AppendLine(line);
        }

        return builder.ToString();
    }

    private static IEnumerable<string> ExtractLines(Page page)
    {
        // PDF Y grows upward, so sorting by descending Y reads from top to bottom, then left to
        // right.
        var words = page.GetWords()
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .OrderByDescending(word => word.BoundingBox.Centroid.Y)
            .ThenBy(word => word.BoundingBox.Left)
            .ToList();

        var lines = new List<PdfTextLine>();
        foreach (var word in words)
        {
            var y = word.BoundingBox.Centroid.Y;
            // A word joins the first line whose Y is within 2 units of its centroid. A line's Y
            // stays at its first word's value, so slightly sloped text does not drift into other
            // lines.
            var line = lines.FirstOrDefault(candidate => Math.Abs(candidate.Y - y) <= 2);
            if (line == null)
            {
                line = new PdfTextLine(y);
                lines.Add(line);
            }

            line.Words.Add(word);
        }

        // Lines come out from top to bottom, with words ordered left to right and joined by single
        // spaces.
        return lines
            .OrderByDescending(line => line.Y)
            .Select(line => string.Join(" ", line.Words.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text)));
    }

    private static DTOs.CsfDireccionDTO ParseDireccion(string text)
    {
        var direccion = new DTOs.CsfDireccionDTO
        {
            CodigoPostal = ParseInt(ExtractInlineValue(text, "Codigo Postal", "Tipo de Vialidad")),
            TipoVialidad = ExtractInlineValue(text, "Tipo de Vialidad", "Nombre de Vialidad"),
            Calle = ExtractInlineValue(text, "Nombre de Vialidad", "Numero Exterior"),
            NumeroExterior = ParseInt(ExtractInlineValue(text, "Numero Exterior", "Numero Interior")),
            NumeroInterior = ParseInt(ExtractInlineValue(text, "Numero Interior", "Nombre de la Colonia")),
            Colonia = ExtractInlineValue(text, "Nombre de la Colonia", "Nombre de la Localidad"),
            Localidad = ExtractInlineValue(text, "Nombre de la Localidad", "Nombre del Municipio o Demarcacion Territorial"),
            Municipio = ExtractInlineValue(text, "Nombre del Municipio o Demarcacion Territorial", "Nombre de la Entidad Federativa"),
            Estado = ExtractInlineValue(text, "Nombre de la Entidad Federativa", "Entre Calle"),
            EntreCalle = ExtractInlineValue(text, "Entre Calle", "Y Calle", "Pagina"),
            YCalle = ExtractInlineValue(text, "Y Calle", "Actividades Economicas")
        };

        return direccion;
    }

    /// <summary>
    /// Extrae el valor que sigue a <paramref name="label"/> hasta la primera
    /// de las <paramref name="stopLabels"/>, un salto de línea o el final del
    /// texto
    /// </summary>
    private static string? ExtractInlineValue(string text, string label, params string[] stopLabels)
    {
        // With no stop labels, the value runs to the end of the line.
        var stopPattern = stopLabels == null || stopLabels.Length == 0
            ? @"\r?\n|$"
            : string.Join("|", stopLabels.Select(LabelPattern));

        // The value is matched lazily up to a stop label preceded by whitespace (optionally
        // followed by a colon), a line break, or the end of the text. Singleline lets '.' match
        // line breaks, so the explicit \r?\n is what ends a field at the end of its line. Only the
        // first occurrence of the label is used.
        var pattern = LabelPattern(label) + @"\s*:?\s*(?<value>.*?)(?=(?:\s+(?:" + stopPattern + @")\s*:?)|\r?\n|$)";
        var match = Regex.Match(text, pattern, Options | RegexOptions.Singleline);
        return match.Success ? CleanValue(match.Groups["value"].Value) : null;
    }

    private static string? ExtractRegimenFiscal(string text)
    {
        // Takes the text after the regimes table header up to the first dd/dd/dddd date, which is
        // the description in the first regime row.
        var match = Regex.Match(
            text,
            @"Regimenes:\s*Regimen\s+Fecha Inicio\s+Fecha Fin\s*(?<value>.+?)\s+\d{2}/\d{2}/\d{4}",
            Options | RegexOptions.Singleline);
        return match.Success ? CleanValue(match.Groups["value"].Value) : null;
    }

    private static string? MapRegimenFiscalCodigo(string? descripcion)
    {
        if (string.IsNullOrWhiteSpace(descripcion))
            return null;

        var normalized = NormalizeForComparison(descripcion);
        return RegimenFiscalCodigos.TryGetValue(normalized, out var codigo) ? codigo : null;
    }

    private static int? ParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Strips everything but the digits before parsing, so the result is null when no digits
        // remain or the number does not fit in an int.
        var digits = Regex.Replace(value, @"\D", string.Empty);
        return int.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    private static string NormalizeTextLayout(string text)
    {
        text = RemoveDiacritics(text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n');
        // Runs of spaces and tabs collapse to one space, but line breaks are kept because
        // ExtractInlineValue uses them as field boundaries.
        return Regex.Replace(text, @"[ \t]+", " ");
    }

    private static string NormalizeForComparison(string value)
    {
        value = RemoveDiacritics(value ?? string.Empty).ToUpperInvariant();
        // Characters other than letters and digits become spaces, so "Régimen Simplificado de
        // Confianza" becomes "REGIMEN SIMPLIFICADO DE CONFIANZA".
        value = Regex.Replace(value, @"[^A-Z0-9 ]", " ");
        return Regex.Replace(value, @"\s+", " ").Trim();
    }

    private static string RemoveDiacritics(string value)
    {
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping
        // NonSpacingMark then turns "Razón" into "Razon" and "Ñ" into "N".
        var formD = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                builder.Append(c);
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string LabelPattern(string label)
        => Regex.Escape(RemoveDiacritics(label)).Replace(@"\ ", @"\s+");

    private static string? CleanValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Line breaks become spaces and whitespace collapses, and a result that is blank after
        // this is returned as null.
        var cleaned = Regex.Replace(value.Replace('\n', ' '), @"\s+", " ").Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string? FirstValue(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static string? JoinValues(params string?[] values)
    {
        var joined = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    // Etiqueta de la CSF que sigue a "Segundo Apellido"
    private const string FechaInicioOperacionesLabel = "Fecha inicio de operaciones";

    private static readonly RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    /// <summary>
    /// Holds the words of one rebuilt text line, anchored at the Y of its first word.
    /// </summary>
    private sealed class PdfTextLine
    {
        public PdfTextLine(double y)
        {
            Y = y;
            Words = new List<Word>();
        }

        public double Y { get; }
        public List<Word> Words { get; }
    }

    /// <summary>
    /// Keys must already be in NormalizeForComparison form (uppercase, no accents, single spaces),
    /// or they will never match.
    /// </summary>
    private static readonly Dictionary<string, string> RegimenFiscalCodigos = new()
    {
        ["GENERAL DE LEY PERSONAS MORALES"] = "601",
        ["PERSONAS MORALES CON FINES NO LUCRATIVOS"] = "603",
        ["SUELDOS Y SALARIOS E INGRESOS ASIMILADOS A SALARIOS"] = "605",
        ["ARRENDAMIENTO"] = "606",
        ["PERSONAS FISICAS CON ACTIVIDADES EMPRESARIALES Y PROFESIONALES"] = "612",
        ["INCORPORACION FISCAL"] = "621",
        ["ACTIVIDADES AGRICOLAS GANADERAS SILVICOLAS Y PESQUERAS"] = "622",
        ["REGIMEN DE LAS ACTIVIDADES EMPRESARIALES CON INGRESOS A TRAVES DE PLATAFORMAS TECNOLOGICAS"] = "625",
        ["REGIMEN SIMPLIFICADO DE CONFIANZA"] = "626"
    };
}
