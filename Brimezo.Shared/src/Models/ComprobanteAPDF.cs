/*
 * Printed representation (PDF) of a stamped CFDI 3.3 or 4.0, drawn with PdfPig's writer: the
 * tenant's logo, issuer and receiver, series, folio and dates, the concepts table, the totals, the
 * fiscal stamp and a comment. Text is reduced to the characters the standard Helvetica font can
 * write, so accents are dropped on paper.
 */
using System.Globalization;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Cfdi33 = Brimezo.Shared.Models.CFDI33;
using Cfdi40 = Brimezo.Shared.Models.CFDI4;

namespace Brimezo.Shared.Models
{
    public static class ComprobanteAPDF
    {
        /// <summary>
        /// Maps a 3.3 document into Datos and hands it to Dibujar. Throws ArgumentNullException on
        /// null. leyenda is printed under the title, comentario in its own block, and logo at the
        /// top left.
        /// </summary>
        public static byte[] ConvertCFDi(Cfdi33.Comprobante comprobante, string leyenda, string comentario, byte[] logo)
        {
            if (comprobante == null) throw new ArgumentNullException(nameof(comprobante));
            // A document without a complement leaves tfd null, so the UUID, the stamp date and the
            // SAT seal print empty rather than failing.
            var tfd = comprobante.Complemento?.TimbreFiscalDigital;
            return Dibujar(new Datos
            {
                Version = comprobante.Version,
                Serie = comprobante.Serie,
                Folio = comprobante.Folio,
                Fecha = comprobante.Fecha,
                Tipo = comprobante.TipoDeComprobante.ToString(),
                EmisorRfc = comprobante.Emisor?.Rfc,
                EmisorNombre = comprobante.Emisor?.Nombre,
                EmisorRegimen = comprobante.Emisor?.RegimenFiscal,
                ReceptorRfc = comprobante.Receptor?.Rfc,
                ReceptorNombre = comprobante.Receptor?.Nombre,
                UsoCfdi = comprobante.Receptor?.UsoCFDI,
                FormaPago = comprobante.FormaPagoSpecified ? comprobante.FormaPago.ToString().Replace("Item", string.Empty) : null,
                MetodoPago = comprobante.MetodoPago,
                Moneda = comprobante.Moneda,
                LugarExpedicion = comprobante.LugarExpedicion,
                Conceptos = (comprobante.Conceptos ?? Array.Empty<Cfdi33.ComprobanteConcepto>())
                    .Select(c => new Renglon(c.ClaveProdServ, c.Cantidad, c.ClaveUnidad, c.Descripcion, c.ValorUnitario, c.Importe)).ToList(),
                SubTotal = comprobante.SubTotal,
                Descuento = comprobante.DescuentoSpecified ? comprobante.Descuento : null,
                Trasladados = comprobante.Impuestos?.TotalImpuestosTrasladadosSpecified == true ? comprobante.Impuestos.TotalImpuestosTrasladados : null,
                Retenidos = comprobante.Impuestos?.TotalImpuestosRetenidosSpecified == true ? comprobante.Impuestos.TotalImpuestosRetenidos : null,
                Total = comprobante.Total,
                Uuid = tfd?.UUID,
                FechaTimbrado = tfd?.FechaTimbrado,
                NoCertificadoSat = tfd?.NoCertificadoSAT,
                SelloSat = tfd?.SelloSAT
            }, leyenda, comentario, logo);
        }

        /// <summary>
        /// Same mapping for 4.0. The stamp comes from the first complement item that has one, and
        /// the receiver's regime and postal code are filled here only, so a 3.3 PDF omits them.
        /// </summary>
        public static byte[] ConvertCFDi4(Cfdi40.Comprobante comprobante, string leyenda, string comentario, byte[] logo)
        {
            if (comprobante == null) throw new ArgumentNullException(nameof(comprobante));
            var tfd = comprobante.Complemento?.FirstOrDefault(c => c?.TimbreFiscalDigital != null)?.TimbreFiscalDigital;
            return Dibujar(new Datos
            {
                Version = comprobante.Version,
                Serie = comprobante.Serie,
                Folio = comprobante.Folio,
                Fecha = comprobante.Fecha,
                Tipo = comprobante.TipoDeComprobante,
                EmisorRfc = comprobante.Emisor?.Rfc,
                EmisorNombre = comprobante.Emisor?.Nombre,
                EmisorRegimen = comprobante.Emisor?.RegimenFiscal,
                ReceptorRfc = comprobante.Receptor?.Rfc,
                ReceptorNombre = comprobante.Receptor?.Nombre,
                ReceptorRegimen = comprobante.Receptor?.RegimenFiscalReceptor,
                ReceptorDomicilio = comprobante.Receptor?.DomicilioFiscalReceptor,
                UsoCfdi = comprobante.Receptor?.UsoCFDI,
                FormaPago = comprobante.FormaPago,
                MetodoPago = comprobante.MetodoPago,
                Moneda = comprobante.Moneda,
                LugarExpedicion = comprobante.LugarExpedicion,
                Conceptos = (comprobante.Conceptos ?? Array.Empty<Cfdi40.ComprobanteConcepto>())
                    .Select(c => new Renglon(c.ClaveProdServ, c.Cantidad, c.ClaveUnidad, c.Descripcion, c.ValorUnitario, c.Importe)).ToList(),
                SubTotal = comprobante.SubTotal,
                Descuento = comprobante.DescuentoSpecified ? comprobante.Descuento : null,
                Trasladados = comprobante.Impuestos?.TotalImpuestosTrasladadosSpecified == true ? comprobante.Impuestos.TotalImpuestosTrasladados : null,
                Retenidos = comprobante.Impuestos?.TotalImpuestosRetenidosSpecified == true ? comprobante.Impuestos.TotalImpuestosRetenidos : null,
                Total = comprobante.Total,
                Uuid = tfd?.UUID,
                FechaTimbrado = tfd?.FechaTimbrado,
                NoCertificadoSat = tfd?.NoCertificadoSAT,
                SelloSat = tfd?.SelloSAT
            }, leyenda, comentario, logo);
        }

        /// <summary>
        /// One concept row with the columns the table prints, built from either version's concept
        /// type.
        /// </summary>
        private sealed record Renglon(string? Clave, decimal Cantidad, string? Unidad, string? Descripcion, decimal ValorUnitario, decimal Importe);

        /// <summary>
        /// A version-neutral view of the document, so a single drawing path serves both versions. A
        /// null Descuento, Trasladados or Retenidos means the total row is skipped; SubTotal and
        /// Total always print.
        /// </summary>
        private sealed class Datos
        {
            public string? Version, Serie, Folio, Tipo, EmisorRfc, EmisorNombre, EmisorRegimen, ReceptorRfc, ReceptorNombre,
                ReceptorRegimen, ReceptorDomicilio, UsoCfdi, FormaPago, MetodoPago, Moneda, LugarExpedicion, Uuid, NoCertificadoSat, SelloSat;
            public DateTime Fecha;
            public DateTime? FechaTimbrado;
            public List<Renglon> Conceptos = new();
            public decimal SubTotal, Total;
            public decimal? Descuento, Trasladados, Retenidos;
        }

        /// <summary>
        /// PDF units are points (1/72 inch): 612 x 792 is Letter, and the 36-point margin is half
        /// an inch.
        /// </summary>
        private const double Margen = 36;
        private const double Alto = 792;
        private const double Ancho = 612;

        private static byte[] Dibujar(Datos d, string leyenda, string comentario, byte[] logo)
        {
            var builder = new PdfDocumentBuilder();
            var normal = builder.AddStandard14Font(Standard14Font.Helvetica);
            var negrita = builder.AddStandard14Font(Standard14Font.HelveticaBold);
            var pagina = builder.AddPage(PageSize.Letter);
            // y is the current baseline measured from the bottom of the page, so moving down the
            // page subtracts from it.
            var y = Alto - Margen;

            // Texto reads pagina and y at call time, so after Salto opens a new page, later text
            // lands on that page.
            void Texto(string? texto, double x, double tam = 8, bool bold = false)
                => pagina.AddText(Limpiar(texto), tam, new PdfPoint(x, y), bold ? negrita : normal);

            // Salto moves down by alto. When the baseline would fall below 56 points (Margen +
            // 20), it opens a new Letter page and restarts at 756. Only the title block is drawn
            // on the first page.
            void Salto(double alto = 11)
            {
                y -= alto;
                if (y < Margen + 20)
                {
                    pagina = builder.AddPage(PageSize.Letter);
                    y = Alto - Margen;
                }
            }

            // Length > 8 makes reading the first two bytes safe. PNG files start with 0x89 0x50
            // and JPEG files with 0xFF 0xD8; any other format is skipped. The logo fills a 100 x
            // 50 point box.
            if (logo is { Length: > 8 })
            {
                var area = new PdfRectangle(Margen, y - 50, Margen + 100, y);
                try
                {
                    if (logo[0] == 0x89 && logo[1] == 0x50) pagina.AddPng(logo, area);
                    else if (logo[0] == 0xFF && logo[1] == 0xD8) pagina.AddJpeg(logo, area);
                }
                catch (Exception)
                {
                    // Un logo que el lector de imágenes no entiende no impide generar la factura.
                }
            }

            // The title comes from the type code; any code outside the five known letters gets
            // "COMPROBANTE FISCAL".
            var titulo = d.Tipo switch { "I" => "FACTURA", "E" => "NOTA DE CREDITO", "P" => "RECIBO DE PAGO", "N" => "RECIBO DE NOMINA", "T" => "TRASLADO", _ => "COMPROBANTE FISCAL" };
            // The hyphen appears only with a series: Serie "A", Folio "15" gives "FACTURA A-15",
            // and no series gives "FACTURA 15". The title block sits at x = 312, offset from y,
            // and y is not moved until the 64-point drop below clears both it and the 50-point
            // logo.
            pagina.AddText(Limpiar($"{titulo} {d.Serie}{(string.IsNullOrEmpty(d.Serie) ? "" : "-")}{d.Folio}"), 14, new PdfPoint(Ancho - 300, y - 14), negrita);
            pagina.AddText(Limpiar($"CFDI {d.Version}  Fecha: {d.Fecha:yyyy-MM-dd HH:mm:ss}  Lugar de expedicion: {d.LugarExpedicion}"), 8, new PdfPoint(Ancho - 300, y - 28), normal);
            if (!string.IsNullOrWhiteSpace(leyenda))
                pagina.AddText(Limpiar(leyenda), 8, new PdfPoint(Ancho - 300, y - 40), normal);
            y -= 64;

            // Two columns: the issuer at the left margin and the receiver at half the page width
            // (306).
            Texto("EMISOR", Margen, 9, true); Texto("RECEPTOR", Ancho / 2, 9, true); Salto();
            Texto(d.EmisorNombre, Margen); Texto(d.ReceptorNombre, Ancho / 2); Salto();
            Texto($"RFC: {d.EmisorRfc}", Margen); Texto($"RFC: {d.ReceptorRfc}", Ancho / 2); Salto();
            Texto($"Regimen fiscal: {d.EmisorRegimen}", Margen);
            Texto($"Uso CFDI: {d.UsoCfdi}{(d.ReceptorRegimen == null ? "" : $"  Regimen: {d.ReceptorRegimen}")}{(d.ReceptorDomicilio == null ? "" : $"  C.P.: {d.ReceptorDomicilio}")}", Ancho / 2);
            Salto(16);
            Texto($"Forma de pago: {d.FormaPago}   Metodo de pago: {d.MetodoPago}   Moneda: {d.Moneda}", Margen);
            Salto(18);

            Texto("Clave", Margen, 8, true); Texto("Cant.", Margen + 60, 8, true); Texto("Unidad", Margen + 100, 8, true);
            Texto("Descripcion", Margen + 145, 8, true); Texto("P. unitario", Ancho - 170, 8, true); Texto("Importe", Ancho - 95, 8, true);
            Salto();
            // The description wraps at 62 characters. Its first line shares the row with the
            // numbers, and each further line takes its own Salto. The quantity prints with up to
            // four decimals: 2.5000 becomes "2.5" and 3 becomes "3".
            foreach (var c in d.Conceptos)
            {
                var lineas = Partir(Limpiar(c.Descripcion), 62);
                Texto(c.Clave, Margen); Texto(c.Cantidad.ToString("0.####", CultureInfo.InvariantCulture), Margen + 60); Texto(c.Unidad, Margen + 100);
                Texto(lineas[0], Margen + 145); Texto(Dinero(c.ValorUnitario), Ancho - 170); Texto(Dinero(c.Importe), Ancho - 95);
                foreach (var resto in lineas.Skip(1)) { Salto(); Texto(resto, Margen + 145); }
                Salto();
            }
            Salto(6);

            // Total skips null values, so only the rows the document actually has are printed,
            // each ending in a Salto.
            void Total(string etiqueta, decimal? valor, bool bold = false)
            {
                if (valor == null) return;
                Texto(etiqueta, Ancho - 200, 9, bold); Texto(Dinero(valor.Value), Ancho - 95, 9, bold); Salto();
            }
            Total("Subtotal", d.SubTotal);
            Total("Descuento", d.Descuento);
            Total("Impuestos trasladados", d.Trasladados);
            Total("Impuestos retenidos", d.Retenidos);
            Total("Total", d.Total, true);
            Salto(8);

            if (!string.IsNullOrWhiteSpace(comentario))
            {
                Texto("Comentarios", Margen, 8, true); Salto();
                foreach (var linea in Partir(Limpiar(comentario), 110)) { Texto(linea, Margen); Salto(); }
                Salto(6);
            }

            Texto($"Folio fiscal (UUID): {d.Uuid}", Margen, 8, true); Salto();
            Texto($"Fecha de timbrado: {d.FechaTimbrado:yyyy-MM-dd HH:mm:ss}   No. certificado SAT: {d.NoCertificadoSat}", Margen); Salto();
            // The SAT seal has no spaces, so Partir cuts it into 120-character pieces printed at 6
            // points with 8-point line spacing.
            if (!string.IsNullOrWhiteSpace(d.SelloSat))
            {
                Texto("Sello del SAT:", Margen); Salto();
                foreach (var linea in Partir(d.SelloSat, 120)) { Texto(linea, Margen, 6); Salto(8); }
            }
            Texto("Este documento es una representacion impresa de un CFDI.", Margen, 7);

            // Build returns the finished PDF as bytes, with all pages that Salto added.
            return builder.Build();
        }

        /// <summary>
        /// The invariant culture gives comma thousands and a dot decimal whatever the server's
        /// locale: 1234.5 becomes "$1,234.50", and -12 becomes "$-12.00".
        /// </summary>
        private static string Dinero(decimal valor) => "$" + valor.ToString("#,##0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Greedy word wrap. With width 7, "aaa bbb cc" gives "aaa bbb" (7 fits) and then "cc" (7 +
        /// 1 + 2 = 10 is too long). Empty or null text returns one empty line, so lineas[0] is
        /// always safe for the caller.
        /// </summary>
        private static List<string> Partir(string texto, int ancho)
        {
            var lineas = new List<string>();
            var actual = new StringBuilder();
            foreach (var palabra in (texto ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (actual.Length > 0 && actual.Length + 1 + palabra.Length > ancho)
                {
                    lineas.Add(actual.ToString());
                    actual.Clear();
                }
                // Una palabra más larga que el renglón (un sello, por ejemplo) se corta en pedazos.
                var resto = palabra;
                // With width 5, the word "abcdefghij" yields the chunk "abcde", and the remainder
                // "fghij" stays in the current line, where later words can join it.
                while (resto.Length > ancho)
                {
                    if (actual.Length > 0) { lineas.Add(actual.ToString()); actual.Clear(); }
                    lineas.Add(resto[..ancho]);
                    resto = resto[ancho..];
                }
                if (actual.Length > 0) actual.Append(' ');
                actual.Append(resto);
            }
            lineas.Add(actual.ToString());
            return lineas;
        }

        // Helvetica estándar escribe ASCII imprimible; los acentos se quitan y lo demás se cambia por '?'.
        private static string Limpiar(string? texto)
        {
            // Null or empty input gives an empty string, so missing fields print nothing.
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            var sb = new StringBuilder(texto.Length);
            // FormD splits "ñ" into 'n' plus a combining tilde; the mark is dropped, so "Jalapeño"
            // prints "Jalapeno". A character that does not decompose into ASCII, such as "€",
            // becomes '?'. Line breaks and tabs become spaces, so each text stays on one PDF line.
            foreach (var c in texto.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (c == '\r' || c == '\n' || c == '\t') sb.Append(' ');
                else sb.Append(c >= 32 && c < 127 ? c : '?');
            }
            return sb.ToString();
        }
    }
}
