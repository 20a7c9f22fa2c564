/*
 * Reads the first page of a waybill PDF through PdfPig and rebuilds its words into lines of text,
 * with no model in between. ExtraerCaratula opens the document, and ExtraerRenglones groups words
 * into rows by height. UnirConColumnas joins each row and marks wide gaps as column breaks, and
 * Recortar drops everything from the start of the clauses.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Extrae el texto literal de la guía madre desde el PDF, sin que lo reescriba un modelo:
/// cualquier letra cambiada ("1,437.18" → "I,437.18") vuelve inválido un importe.
/// </summary>
public static class GuiaMadrePdfText
{
    /// <summary>
    /// Texto que se inserta entre dos columnas de un mismo renglón.
    /// </summary>
    public const string SeparadorColumna = " | ";

    /// <summary>
    /// Con esta frase empieza el clausulado que sigue a la carátula de la guía;
    /// lo que viene después no se usa.
    /// </summary>
    const string InicioClausulado = "CONTRATO DE INTERMEDIACI";

    /// <summary>
    /// Words whose centre heights differ by at most 2 page units share a row. A gap wider than 3
    /// times the row's median gap, and never under 8 units, starts a new column.
    /// </summary>
    const double ToleranciaY = 2;
    const double FactorHueco = 3;
    const double HuecoMinimo = 8;

    /// <summary>Carátula de la primera página, renglón por renglón, en orden de lectura.</summary>
    public static string ExtraerCaratula(byte[] pdf)
    {
        // Null or empty bytes throw ArgumentException; a PDF with no pages returns an empty
        // string.
        if (pdf == null || pdf.Length == 0)
            throw new ArgumentException("El contenido del PDF es requerido.", nameof(pdf));

        using var document = PdfDocument.Open(pdf);
        var page = document.GetPages().FirstOrDefault();
        if (page == null) return string.Empty;

        return Recortar(string.Join(Environment.NewLine, ExtraerRenglones(page)));
    }

    /// <summary>Corta el texto desde el inicio del clausulado.</summary>
    public static string Recortar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto!;
        // Case-insensitive search; when the phrase is missing or sits at position zero, the text
        // is returned whole.
        var corte = texto.IndexOf(InicioClausulado, StringComparison.OrdinalIgnoreCase);
        return corte <= 0 ? texto : texto[..corte].TrimEnd();
    }

    /// <summary>
    /// Palabras agrupadas por renglón (Y), cada renglón de izquierda a derecha, renglones
    /// de arriba a abajo. "Left" de una palabra es su borde izquierdo.
    /// </summary>
    public static IEnumerable<string> ExtraerRenglones(Page pagina)
    {
        var renglones = new List<Renglon>();

        // Blank words are skipped; sorting by descending Y visits the top of the page first, since
        // PDF Y grows upward.
        foreach (var palabra in pagina.GetWords()
                     .Where(p => !string.IsNullOrWhiteSpace(p.Text))
                     .OrderByDescending(p => p.BoundingBox.Centroid.Y)
                     .ThenBy(p => p.BoundingBox.Left))
        {
            var y = palabra.BoundingBox.Centroid.Y;
            // Joins the first row already within tolerance of this word's centre, so rows form
            // greedily from the top down.
            var renglon = renglones.FirstOrDefault(r => Math.Abs(r.Y - y) <= ToleranciaY);
            if (renglon == null)
            {
                renglon = new Renglon(y);
                renglones.Add(renglon);
            }
            renglon.Palabras.Add(palabra);
        }

        // Each row is re-sorted left to right, because a row collects words whose Y values differ
        // slightly, which breaks the earlier ordering.
        return renglones
            .OrderByDescending(r => r.Y)
            .Select(r => UnirConColumnas(r.Palabras.OrderBy(p => p.BoundingBox.Left).ToList()))
            .Where(t => !string.IsNullOrWhiteSpace(t));
    }

    /// <summary>Un hueco claramente mayor al resto separa columnas; uno normal es un espacio.</summary>
    internal static string UnirConColumnas(IReadOnlyList<Word> palabras)
    {
        if (palabras == null || palabras.Count == 0) return string.Empty;
        if (palabras.Count == 1) return palabras[0].Text;

        var huecos = new double[palabras.Count - 1];
        for (var i = 0; i < huecos.Length; i++)
            huecos[i] = palabras[i + 1].BoundingBox.Left - palabras[i].BoundingBox.Right;

        // Example: gaps of 2, 2 and 30 give a median of 2; times 3 that is 6, raised to the
        // minimum of 8, so only the 30-unit gap becomes a column separator.
        var umbral = Math.Max(Mediana(huecos) * FactorHueco, HuecoMinimo);

        var renglon = new System.Text.StringBuilder(palabras[0].Text);
        for (var i = 1; i < palabras.Count; i++)
        {
            renglon.Append(huecos[i - 1] > umbral ? SeparadorColumna : " ");
            renglon.Append(palabras[i].Text);
        }
        return renglon.ToString();
    }

    static double Mediana(double[] valores)
    {
        // Zero and negative gaps, from touching or overlapping words, are left out; with none
        // left, the median is 0 and the threshold falls back to 8.
        var orden = valores.Where(v => v > 0).OrderBy(v => v).ToArray();
        if (orden.Length == 0) return 0;
        var medio = orden.Length / 2;
        return orden.Length % 2 == 1 ? orden[medio] : (orden[medio - 1] + orden[medio]) / 2;
    }

    sealed class Renglon
    {
        public Renglon(double y) { Y = y; }
        public double Y { get; }
        public List<Word> Palabras { get; } = new();
    }
}
