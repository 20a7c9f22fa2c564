/*
 * Turns a Datos instance, which holds company data, a date range and a flat list of receipt rows,
 * into the bytes of a landscape Letter PDF. Report writes every section in order into one
 * Document: header, a rule, five summary cards built from the Datos aggregate properties, one
 * table per employee group with a subtotal row, a period total row and, if any row is a test
 * receipt, a closing note. The static helpers Tarjeta, Encabezado, Dato and Subtotal only build
 * styled cells, and Money formats every amount, so all sections share one palette and one currency
 * format. An empty row list ends the report right after the summary cards.
 */
using System.Globalization;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Brimezo.Server.Reportes;

public class PDF_ReporteNomina
{
    /// <summary>
    /// Input for Report: the caller sets the company fields and dates and appends to Renglones,
    /// which has no setter. Every total is recomputed from the current rows on each read, so the
    /// totals always match the listed rows.
    /// </summary>
    public class Datos
    {
        public string EmpresaNombre { get; set; }
        public string EmpresaRfc { get; set; }
        public string RegistroPatronal { get; set; }

        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public List<Renglon> Renglones { get; } = new();

        public decimal TotalPercepciones => Renglones.Sum(x => x.Percepciones);
        public decimal TotalDeducciones => Renglones.Sum(x => x.Deducciones);
        public decimal TotalNeto => Renglones.Sum(x => x.Neto);
        public int TotalRecibos => Renglones.Count;
        /// <summary>
        /// Counts distinct people by NSS and falls back to the employee name when NSS is null; for
        /// rows (Ana, 123), (Ana, 123), (Luis, null) it returns 2.
        /// </summary>
        public int TotalEmpleados => Renglones.Select(x => x.Nss ?? x.Empleado).Distinct().Count();
    }

    /// <summary>
    /// One receipt row. EsPrueba rows are still summed into every total and only get a "P" in the
    /// last detail column.
    /// </summary>
    public class Renglon
    {
        public string Empleado { get; set; }
        public string Nss { get; set; }
        public string Comprobante { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        public DateTime FechaPago { get; set; }
        public int Dias { get; set; }
        public decimal Percepciones { get; set; }
        public decimal Deducciones { get; set; }
        public decimal Neto { get; set; }
        public string Uuid { get; set; }
        public bool EsPrueba { get; set; }
    }

    // ─── paleta consistente con el resto de los reportes ───────────────────
    private static readonly BaseColor ColorEncabezado = new BaseColor(30, 80, 140);   // azul oscuro
    private static readonly BaseColor ColorSubEncabezado = new BaseColor(220, 230, 242);
    private static readonly BaseColor ColorFilaAlterna = new BaseColor(245, 248, 252);
    /// <summary>
    /// A fixed es-MX culture makes amounts format the same whatever the server culture is; the date
    /// formats below pass no provider and follow the current thread culture.
    /// </summary>
    private static readonly CultureInfo CultureMx = new CultureInfo("es-MX");

    public byte[] Report(Datos d)
    {
        MemoryStream ms = new MemoryStream();
        // Carta apaisada: las columnas de percepciones/deducciones/neto necesitan el ancho.
        Document document = new Document(PageSize.Letter.Rotate(), 28, 28, 34, 34);
        // GetInstance must run before document.Open so the writer is listening when content is
        // added.
        PdfWriter writer = PdfWriter.GetInstance(document, ms);
        writer.PageEvent = new FooterPDF();
        document.AddTitle("Reporte general de nomina");
        document.Open();

        // Standard Helvetica with CP1252 encoding, not embedded; the encoding covers accented
        // labels such as NÓMINA and Días.
        BaseFont helv = BaseFont.CreateFont("Helvetica", BaseFont.CP1252, false);
        BaseFont helvBold = BaseFont.CreateFont("Helvetica-Bold", BaseFont.CP1252, false);
        Font fTitulo = new Font(helvBold, 15, Font.NORMAL, ColorEncabezado);
        Font fCliente = new Font(helv, 9, Font.NORMAL, new BaseColor(80, 80, 80));
        Font fEncCol = new Font(helvBold, 7.5f, Font.NORMAL, BaseColor.White);
        Font fCelda = new Font(helv, 7.5f, Font.NORMAL, BaseColor.Black);
        Font fCeldaBold = new Font(helvBold, 7.5f, Font.NORMAL, BaseColor.Black);
        Font fTotal = new Font(helvBold, 10, Font.NORMAL, BaseColor.Black);
        Font fPeq = new Font(helv, 6.5f, Font.NORMAL, new BaseColor(110, 110, 110));
        Font fSubT = new Font(helvBold, 9.5f, Font.NORMAL, ColorEncabezado);

        // ─── encabezado ───────────────────────────────────────────────────
        PdfPTable head = new PdfPTable(new float[] { 62f, 38f }) { WidthPercentage = 100 };
        PdfPCell izq = new PdfPCell { Border = 0, PaddingBottom = 4f };
        // A null company name prints as empty; in the RFC line a null RFC or registro patronal
        // simply prints nothing.
        izq.AddElement(new Paragraph(d.EmpresaNombre ?? "", fTitulo));
        izq.AddElement(new Paragraph(
            "RFC: " + d.EmpresaRfc + "   Registro patronal: " + d.RegistroPatronal, fCliente));
        head.AddCell(izq);
        // Because content goes in through AddElement, the cell's own alignment does not reach its
        // paragraphs, so each paragraph sets right alignment itself.
        PdfPCell der = new PdfPCell { Border = 0, HorizontalAlignment = Element.ALIGN_RIGHT };
        der.AddElement(new Paragraph("REPORTE GENERAL DE NÓMINA",
            new Font(helvBold, 11, Font.NORMAL, ColorEncabezado)) { Alignment = Element.ALIGN_RIGHT });
        der.AddElement(new Paragraph($"Del {d.Desde:dd-MMM-yyyy} al {d.Hasta:dd-MMM-yyyy}", fCliente)
            { Alignment = Element.ALIGN_RIGHT });
        head.AddCell(der);
        document.Add(head);

        // A one-cell table whose only visible part is its thick bottom border, used as a rule
        // under the header.
        PdfPTable linea = new PdfPTable(1) { WidthPercentage = 100 };
        linea.AddCell(new PdfPCell(new Phrase(" "))
        {
            Border = PdfPCell.BOTTOM_BORDER, BorderColor = ColorEncabezado,
            BorderWidth = 1.5f, PaddingBottom = 3f
        });
        document.Add(linea);
        document.Add(new Paragraph(" ", fPeq));

        // ─── resumen ──────────────────────────────────────────────────────
        PdfPTable resumen = new PdfPTable(new float[] { 20f, 20f, 20f, 20f, 20f }) { WidthPercentage = 100 };
        // Five equal-width cards; each aggregate property re-enumerates Renglones when it is read.
        resumen.AddCell(Tarjeta("Empleados", d.TotalEmpleados.ToString(CultureInfo.InvariantCulture), fCeldaBold, fTotal));
        resumen.AddCell(Tarjeta("Recibos", d.TotalRecibos.ToString(CultureInfo.InvariantCulture), fCeldaBold, fTotal));
        resumen.AddCell(Tarjeta("Percepciones", Money(d.TotalPercepciones), fCeldaBold, fTotal));
        resumen.AddCell(Tarjeta("Deducciones", Money(d.TotalDeducciones), fCeldaBold, fTotal));
        resumen.AddCell(Tarjeta("Neto pagado", Money(d.TotalNeto), fCeldaBold,
            new Font(helvBold, 10, Font.NORMAL, new BaseColor(0, 110, 0))));
        document.Add(resumen);
        document.Add(new Paragraph(" ", fPeq));

        // With no rows the cards all show zero, a message replaces the detail, and no group or
        // total table is produced.
        if (d.Renglones.Count == 0)
        {
            document.Add(new Paragraph("No hay recibos timbrados en el rango seleccionado.", fCelda));
            document.Close();
            return ms.ToArray();
        }

        // ─── detalle por empleado ─────────────────────────────────────────
        // Se agrupa por empleado; cada bloque lleva su propio subtotal.
        var porEmpleado = d.Renglones.GroupBy(x => new { x.Empleado, x.Nss })
            .OrderBy(g => g.Key.Empleado).ToList();

        // Groups are keyed on name plus NSS, so one name with two NSS values yields two blocks;
        // blocks are sorted by name, and rows inside a block by period end Fin.
        foreach (var grupo in porEmpleado)
        {
            document.Add(new Paragraph(
                grupo.Key.Empleado + "   ·   NSS " + (grupo.Key.Nss ?? "—"), fSubT)
            { SpacingAfter = 3f });

            // Eight relative column widths that sum to 100. HeaderRows = 1 makes iText repeat the
            // header row on each new page when a group's table breaks across pages; the blank last
            // heading belongs to the test-mark column.
            PdfPTable tbl = new PdfPTable(new float[] { 11f, 20f, 11f, 7f, 15f, 15f, 15f, 6f })
            { WidthPercentage = 100 };
            tbl.HeaderRows = 1;
            string[] cab = { "Comprobante", "Periodo", "Fecha pago", "Días",
                             "Percepciones", "Deducciones", "Neto", "" };
            foreach (string c in cab) tbl.AddCell(Encabezado(c, fEncCol));

            bool alterna = false;
            foreach (var r in grupo.OrderBy(x => x.Fin))
            {
                // Shading starts with white, so rows go white, light blue, white, and so on.
                BaseColor bg = alterna ? ColorFilaAlterna : BaseColor.White;
                alterna = !alterna;
                tbl.AddCell(Dato(r.Comprobante, fCelda, bg));
                // Month abbreviations come from the current culture; the start date omits the year
                // and the end date shows a two-digit year.
                tbl.AddCell(Dato($"{r.Inicio:dd-MMM} al {r.Fin:dd-MMM-yy}", fCelda, bg));
                tbl.AddCell(Dato($"{r.FechaPago:dd-MMM-yy}", fCelda, bg, Element.ALIGN_CENTER));
                tbl.AddCell(Dato(r.Dias.ToString(CultureInfo.InvariantCulture), fCelda, bg, Element.ALIGN_CENTER));
                tbl.AddCell(Dato(Money(r.Percepciones), fCelda, bg, Element.ALIGN_RIGHT));
                tbl.AddCell(Dato(Money(r.Deducciones), fCelda, bg, Element.ALIGN_RIGHT));
                tbl.AddCell(Dato(Money(r.Neto), fCeldaBold, bg, Element.ALIGN_RIGHT));
                // Test receipts get a small P here while their amounts still count in the
                // subtotals and totals.
                tbl.AddCell(Dato(r.EsPrueba ? "P" : "", fPeq, bg, Element.ALIGN_CENTER));
            }

            // subtotal del empleado
            tbl.AddCell(new PdfPCell(new Phrase($"Subtotal ({grupo.Count()} recibos)", fCeldaBold))
            {
                Colspan = 4, HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 4f, BackgroundColor = ColorSubEncabezado,
                Border = PdfPCell.TOP_BORDER, BorderColor = ColorEncabezado
            });
            // The label cell above spans the first four columns, and these four cells fill the
            // other four, which completes the 8-column row. Sums are recomputed from the group,
            // not read from Datos.
            tbl.AddCell(Subtotal(Money(grupo.Sum(x => x.Percepciones)), fCeldaBold));
            tbl.AddCell(Subtotal(Money(grupo.Sum(x => x.Deducciones)), fCeldaBold));
            tbl.AddCell(Subtotal(Money(grupo.Sum(x => x.Neto)), fCeldaBold));
            tbl.AddCell(Subtotal("", fCeldaBold));

            document.Add(tbl);
            document.Add(new Paragraph(" ", fPeq));
        }

        // ─── gran total ───────────────────────────────────────────────────
        PdfPTable totGeneral = new PdfPTable(new float[] { 40f, 20f, 20f, 20f }) { WidthPercentage = 100 };
        // The total row has a wide label cell and three amount cells fed by the same Datos totals
        // as the summary cards, so both always agree.
        totGeneral.AddCell(new PdfPCell(new Phrase("TOTAL DEL PERIODO",
            new Font(helvBold, 10, Font.NORMAL, BaseColor.White)))
        { BackgroundColor = ColorEncabezado, HorizontalAlignment = Element.ALIGN_RIGHT, Padding = 6f, Border = 0 });
        foreach (decimal v in new[] { d.TotalPercepciones, d.TotalDeducciones, d.TotalNeto })
            totGeneral.AddCell(new PdfPCell(new Phrase(Money(v), new Font(helvBold, 10, Font.NORMAL, BaseColor.White)))
            {
                BackgroundColor = ColorEncabezado, HorizontalAlignment = Element.ALIGN_RIGHT, Padding = 6f, Border = 0
            });
        document.Add(totGeneral);

        // The note appears only when at least one row is marked as a test receipt.
        if (d.Renglones.Any(x => x.EsPrueba))
        {
            document.Add(new Paragraph(
                "La columna marcada con \"P\" indica comprobantes de prueba, sin validez fiscal.", fPeq)
            { SpacingBefore = 5f });
        }

        // The bytes are copied out only after Close, which finishes writing the PDF into the
        // stream.
        document.Close();
        return ms.ToArray();
    }

    /// <summary>
    /// Summary card: a label paragraph over a value paragraph in a boxed light-blue cell, with the
    /// value in the larger font passed by the caller.
    /// </summary>
    private static PdfPCell Tarjeta(string etiqueta, string valor, Font fEtiqueta, Font fValor)
    {
        PdfPCell c = new PdfPCell
        {
            BackgroundColor = ColorSubEncabezado,
            Border = PdfPCell.BOX,
            BorderColor = new BaseColor(200, 215, 235),
            Padding = 7f
        };
        c.AddElement(new Paragraph(etiqueta, fEtiqueta));
        c.AddElement(new Paragraph(valor, fValor));
        return c;
    }

    private static PdfPCell Encabezado(string texto, Font font)
    {
        return new PdfPCell(new Phrase(texto, font))
        {
            BackgroundColor = ColorEncabezado,
            HorizontalAlignment = Element.ALIGN_CENTER,
            Padding = 4f,
            Border = 0
        };
    }

    /// <summary>
    /// Body cell with a light bottom rule; null text is replaced by an empty string, and alignment
    /// defaults to left.
    /// </summary>
    private static PdfPCell Dato(string texto, Font font, BaseColor bg, int align = Element.ALIGN_LEFT)
    {
        return new PdfPCell(new Phrase(texto ?? "", font))
        {
            BackgroundColor = bg,
            HorizontalAlignment = align,
            Padding = 3f,
            Border = PdfPCell.BOTTOM_BORDER,
            BorderColor = new BaseColor(225, 225, 225)
        };
    }

    /// <summary>
    /// Same band style as the subtotal label cell, a light fill under a dark top border, right
    /// aligned for amounts.
    /// </summary>
    private static PdfPCell Subtotal(string texto, Font font)
    {
        return new PdfPCell(new Phrase(texto, font))
        {
            HorizontalAlignment = Element.ALIGN_RIGHT,
            Padding = 4f,
            BackgroundColor = ColorSubEncabezado,
            Border = PdfPCell.TOP_BORDER,
            BorderColor = ColorEncabezado
        };
    }

    /// <summary>
    /// Currency with two decimals in es-MX, so 1234.5 gives $1,234.50.
    /// </summary>
    private static string Money(decimal v) => v.ToString("C2", CultureMx);
}
