/*
 * Renders a customer's outstanding-balance statement as an A4 PDF and returns its bytes. Report
 * writes its parts in order: a header with the customer name, RFC and generation details, a
 * full-width rule, three summary cards for documents, paid and owed, then one block per company
 * with a striped document table and a totals row. Every amount and total is read from
 * ReporteAdeudoClienteDTO as given, and nothing is summed here. The static cell factories share
 * the color fields and FormatCurrency, so headings, rows and totals look the same in every table.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Brimezo.Shared.DTOs;
using System.Globalization;

namespace Brimezo.Server.Reportes;

public class PDF_ReporteAdeudo
{
    /// <summary>
    /// These colors are shared by the whole document. The header color fills table headings and
    /// colors the title, section names, accent rule and total-row borders. The sub-header color
    /// fills the summary cards and total rows, and the alternate color stripes every second data
    /// row.
    /// </summary>
    private static readonly BaseColor ColorEncabezado = new(30, 80, 140);
    private static readonly BaseColor ColorSubEncabezado = new(220, 230, 242);
    private static readonly BaseColor ColorFilaAlterna = new(245, 248, 252);
    private static readonly BaseColor ColorTextoEncabezado = BaseColor.White;
    /// <summary>
    /// All currency formatting goes through this culture, so amounts do not depend on the server's
    /// current culture.
    /// </summary>
    private static readonly CultureInfo CultureMx = new("es-MX");

    /// <summary>
    /// Builds the whole PDF in memory in one pass. Elements appear on the page in the order they
    /// are added, so moving a block of code moves that block in the PDF.
    /// </summary>
    public byte[] Report(ReporteAdeudoClienteDTO reporte)
    {
        using var ms = new MemoryStream();
        // A4 with margins in points: 30 left and right, 40 top and bottom.
        var document = new Document(PageSize.A4, 30, 30, 40, 40);
        var writer = PdfWriter.GetInstance(document, ms);
        // Attached before Open so the page event is in place from the first page on.
        writer.PageEvent = new FooterPDF();

        // Title metadata is added before Open, while the document still accepts it.
        document.AddTitle($"Reporte de Adeudo - {reporte.ClienteNombre}");
        document.Open();

        // Standard Helvetica, not embedded, with CP1252 encoding, which covers the accented
        // Spanish text below such as "Órdenes" and "últimos".
        var baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        var boldFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

        var fTitulo = new Font(boldFont, 16, Font.NORMAL, ColorEncabezado);
        var fSubTitulo = new Font(baseFont, 10, Font.NORMAL, new BaseColor(80, 80, 80));
        var fEncabezadoTabla = new Font(boldFont, 8, Font.NORMAL, ColorTextoEncabezado);
        var fNormal = new Font(baseFont, 8, Font.NORMAL, BaseColor.Black);
        var fMuted = new Font(baseFont, 8, Font.NORMAL, new BaseColor(100, 100, 100));
        var fBold = new Font(boldFont, 8, Font.NORMAL, BaseColor.Black);
        var fEmpresa = new Font(boldFont, 10, Font.NORMAL, BaseColor.Black);
        var fSeccion = new Font(boldFont, 10, Font.NORMAL, ColorEncabezado);

        // ------------------------------------------------------------------
        // Encabezado
        // ------------------------------------------------------------------
        var headerTable = new PdfPTable(new float[] { 70, 30 }) { WidthPercentage = 100 };

        // Cells filled through AddElement work in composite mode, where each Paragraph's own
        // Alignment places the text. That is why the right-hand paragraphs set Alignment
        // themselves.
        var leftCell = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingBottom = 4, VerticalAlignment = Element.ALIGN_MIDDLE };
        leftCell.AddElement(new Paragraph(reporte.ClienteNombre, fTitulo));
        leftCell.AddElement(new Paragraph($"RFC: {reporte.ClienteRfc}", fSubTitulo));
        headerTable.AddCell(leftCell);

        var rightCell = new PdfPCell { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT, VerticalAlignment = Element.ALIGN_MIDDLE };
        rightCell.AddElement(new Paragraph("Reporte de Adeudo", new Font(boldFont, 11, Font.NORMAL, ColorEncabezado)) { Alignment = Element.ALIGN_RIGHT });
        // No culture is passed, so the '/' and ':' separators come from the current thread
        // culture.
        rightCell.AddElement(new Paragraph(reporte.FechaGeneracion.ToString("dd/MM/yyyy HH:mm"), fSubTitulo) { Alignment = Element.ALIGN_RIGHT });

        if (reporte.IncluyeTodasLasEmpresas)
        {
            rightCell.AddElement(new Paragraph("Consolidado de todas las empresas", fSubTitulo) { Alignment = Element.ALIGN_RIGHT });
        }

        // With DiasFiltro 30 this line reads "Órdenes de los últimos 30 días"; with no value the
        // line is left out.
        if (reporte.DiasFiltro.HasValue)
        {
            rightCell.AddElement(new Paragraph($"Órdenes de los últimos {reporte.DiasFiltro} días", fSubTitulo) { Alignment = Element.ALIGN_RIGHT });
        }

        headerTable.AddCell(rightCell);
        document.Add(headerTable);

        var accentBar = new PdfPTable(1) { WidthPercentage = 100 };
        // A one-cell table holding only a space, so its bottom border draws a 1.5-point rule
        // across the full text width.
        var accentCell = new PdfPCell(new Phrase(" "))
        {
            Border = Rectangle.BOTTOM_BORDER,
            BorderColor = ColorEncabezado,
            BorderWidth = 1.5f,
            PaddingBottom = 4
        };
        accentBar.AddCell(accentCell);
        document.Add(accentBar);
        // Blank paragraphs act as vertical spacers throughout.
        document.Add(new Paragraph(" "));

        // ------------------------------------------------------------------
        // Total general
        // ------------------------------------------------------------------
        var summaryTable = new PdfPTable(new float[] { 33, 33, 34 }) { WidthPercentage = 100 };
        summaryTable.AddCell(SummaryCard("Total Documentos", FormatCurrency(reporte.TotalGeneral), fBold, fEmpresa, ColorSubEncabezado));
        summaryTable.AddCell(SummaryCard("Total Pagado", FormatCurrency(reporte.TotalPagadoGeneral), fBold, fEmpresa, ColorSubEncabezado));
        // Only the owed card gets a separately colored value font.
        summaryTable.AddCell(SummaryCard("Adeudo Total", FormatCurrency(reporte.TotalPendienteGeneral), fBold, new Font(boldFont, 10, Font.NORMAL, new BaseColor(180, 0, 0)), ColorSubEncabezado));
        document.Add(summaryTable);
        document.Add(new Paragraph(" "));

        // ------------------------------------------------------------------
        // Bloques por empresa
        // ------------------------------------------------------------------
        foreach (var empresa in reporte.Empresas)
        {
            // The client line is printed only when the company block carries its own non-blank
            // client name.
            document.Add(new Paragraph(empresa.Empresa, fSeccion));
            if (!string.IsNullOrWhiteSpace(empresa.ClienteNombre))
            {
                document.Add(new Paragraph($"Cliente: {empresa.ClienteNombre}  |  RFC: {empresa.ClienteRfc}", fMuted));
            }
            document.Add(new Paragraph(" "));

            // A non-blank Mensaje replaces the company's table even when Documentos has rows, and
            // continue moves on to the next company.
            if (!string.IsNullOrWhiteSpace(empresa.Mensaje))
            {
                document.Add(new Paragraph(empresa.Mensaje, fMuted));
                document.Add(new Paragraph(" "));
                continue;
            }

            // Null and empty document lists print the same message instead of an empty table.
            if (empresa.Documentos == null || empresa.Documentos.Count == 0)
            {
                document.Add(new Paragraph("El cliente no tiene documentos con saldo pendiente en esta empresa.", fMuted));
                document.Add(new Paragraph(" "));
                continue;
            }

            // Seven relative widths, one per header. Each row must add exactly seven cells in the
            // same order, or cells shift into the wrong columns.
            float[] widths = { 10, 14, 14, 14, 16, 16, 16 };
            var table = new PdfPTable(widths) { WidthPercentage = 100 };

            string[] headers = { "Tipo", "Folio", "Factura", "Fecha", "Total", "Pagado", "Pendiente" };
            foreach (var h in headers)
            {
                table.AddCell(HeaderCell(h, fEncabezadoTabla));
            }

            // Flips after each row, so rows 1, 3 and 5 are white and rows 2, 4 and 6 use the
            // alternate color.
            bool alt = false;
            foreach (var doc in empresa.Documentos)
            {
                var bgColor = alt ? ColorFilaAlterna : BaseColor.White;
                table.AddCell(DataCell(doc.Tipo, fNormal, bgColor, Element.ALIGN_CENTER));
                // Null values become empty strings so the cell is still added and the row keeps
                // seven cells.
                table.AddCell(DataCell(doc.Folio ?? string.Empty, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(doc.FacturaFolio ?? string.Empty, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(doc.Fecha?.ToString("dd/MM/yyyy") ?? string.Empty, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(FormatCurrency(doc.Total), fNormal, bgColor, Element.ALIGN_RIGHT));
                table.AddCell(DataCell(FormatCurrency(doc.Pagado), fNormal, bgColor, Element.ALIGN_RIGHT));
                table.AddCell(DataCell(FormatCurrency(doc.Pendiente), fBold, bgColor, Element.ALIGN_RIGHT));
                alt = !alt;
            }

            // The label spans the first four columns, leaving three cells for the company totals
            // under Total, Pagado and Pendiente. These totals come from the DTO, not from the rows
            // above.
            table.AddCell(new PdfPCell(new Phrase($"Total {empresa.Empresa}", fBold)) { Colspan = 4, HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.TOP_BORDER, BorderColor = ColorEncabezado, Padding = 4, BackgroundColor = ColorSubEncabezado });
            table.AddCell(TotalCell(FormatCurrency(empresa.TotalDocumentos), fBold));
            table.AddCell(TotalCell(FormatCurrency(empresa.TotalPagado), fBold));
            table.AddCell(TotalCell(FormatCurrency(empresa.TotalPendiente), fBold));
            document.Add(table);
            document.Add(new Paragraph(" "));
        }

        document.Close();
        // Read only after Close, which finishes writing the PDF into the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// Stacks the label paragraph over the value paragraph in a boxed, padded cell.
    /// </summary>
    private static PdfPCell SummaryCard(string label, string value, Font labelFont, Font valueFont, BaseColor bg)
    {
        var cell = new PdfPCell
        {
            BackgroundColor = bg,
            Border = Rectangle.BOX,
            BorderColor = new BaseColor(200, 215, 235),
            Padding = 8
        };
        cell.AddElement(new Paragraph(label, labelFont));
        cell.AddElement(new Paragraph(value, valueFont));
        return cell;
    }

    private static PdfPCell HeaderCell(string text, Font font) =>
        new(new Phrase(text, font))
        {
            BackgroundColor = ColorEncabezado,
            HorizontalAlignment = Element.ALIGN_CENTER,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 5,
            Border = Rectangle.NO_BORDER
        };

    /// <summary>
    /// Row cells draw only a light bottom border, which separates rows without vertical lines.
    /// </summary>
    private static PdfPCell DataCell(string text, Font font, BaseColor bg, int align) =>
        new(new Phrase(text, font))
        {
            BackgroundColor = bg,
            HorizontalAlignment = align,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 4,
            Border = Rectangle.BOTTOM_BORDER,
            BorderColor = new BaseColor(220, 220, 220)
        };

    private static PdfPCell TotalCell(string text, Font font) =>
        new(new Phrase(text, font))
        {
            HorizontalAlignment = Element.ALIGN_RIGHT,
            Border = Rectangle.TOP_BORDER,
            BorderColor = ColorEncabezado,
            Padding = 4,
            BackgroundColor = ColorSubEncabezado
        };

    /// <summary>
    /// Standard currency format for es-MX; for example, 1234.5 becomes $1,234.50.
    /// </summary>
    private static string FormatCurrency(decimal value) => value.ToString("C", CultureMx);
}
