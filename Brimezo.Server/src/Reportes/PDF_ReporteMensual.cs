/*
 * Renders a company's monthly report as an A4 PDF and returns its bytes. The header shows a
 * company name and RFC that are passed in separately from the report data. Three summary cards
 * follow, the last being a payments-minus-invoiced balance. Then come tables for issued income
 * invoices, other issued documents and received invoices, and finally the payments table. Invoices
 * are split once, by EsEmitida and then by TipoDeComprobante, and the local AgregarTablaFacturas
 * draws each invoice table using the open document and the shared fonts. The cell factories match
 * those of the outstanding-balance report, plus DataCellMultiline for two-line name-and-RFC cells.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using System.Globalization;

namespace Brimezo.Server.Reportes;

public class PDF_ReporteMensual
{
    /// <summary>
    /// These colors are shared by all tables: the header color for headings and total-row borders,
    /// the sub-header color for cards and total rows, and the alternate color for striping.
    /// </summary>
    private static readonly BaseColor ColorEncabezado = new(30, 80, 140);
    private static readonly BaseColor ColorSubEncabezado = new(220, 230, 242);
    private static readonly BaseColor ColorFilaAlterna = new(245, 248, 252);
    private static readonly BaseColor ColorTextoEncabezado = BaseColor.White;
    private static readonly CultureInfo CultureMx = new("es-MX");

    /// <summary>
    /// Must run start to finish in one call. The local table function writes into the same document
    /// and is only valid between Open and Close.
    /// </summary>
    public byte[] Report(MonthlyReportDTO report, string empresaNombre, string empresaRfc)
    {
        using var ms = new MemoryStream();
        // A4 with margins in points: 30 left and right, 40 top and bottom.
        var document = new Document(PageSize.A4, 30, 30, 40, 40);
        var writer = PdfWriter.GetInstance(document, ms);
        // Attached before Open so the page event is in place from the first page on.
        writer.PageEvent = new FooterPDF();

        document.AddTitle($"Reporte Mensual - {report.MonthName} {report.Year}");
        document.Open();

        // CP1252 encoding covers accented headings such as "Método de pago".
        var baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
        var boldFont = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, false);

        var fTitulo = new Font(boldFont, 16, Font.NORMAL, ColorEncabezado);
        var fSubTitulo = new Font(baseFont, 10, Font.NORMAL, new BaseColor(80, 80, 80));
        var fEncabezadoTabla = new Font(boldFont, 8, Font.NORMAL, ColorTextoEncabezado);
        var fNormal = new Font(baseFont, 8, Font.NORMAL, BaseColor.Black);
        // A smaller, muted font used for empty-section messages and for the RFC line under names.
        var fNormalMuted = new Font(baseFont, 7, Font.NORMAL, new BaseColor(100, 100, 100));
        var fBold = new Font(boldFont, 8, Font.NORMAL, BaseColor.Black);
        var fNormalGrande = new Font(boldFont, 10, Font.NORMAL, BaseColor.Black);
        var fSeccion = new Font(boldFont, 10, Font.NORMAL, ColorEncabezado);

        // ------------------------------------------------------------------
        // Encabezado
        // ------------------------------------------------------------------
        var headerTable = new PdfPTable(new float[] { 70, 30 }) { WidthPercentage = 100 };

        // These cells use composite mode through AddElement, so each Paragraph's own Alignment
        // places the text.
        var leftCell = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingBottom = 4, VerticalAlignment = Element.ALIGN_MIDDLE };
        leftCell.AddElement(new Paragraph(empresaNombre, fTitulo));
        leftCell.AddElement(new Paragraph($"RFC: {empresaRfc}", fSubTitulo));
        headerTable.AddCell(leftCell);

        var rightCell = new PdfPCell { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT, VerticalAlignment = Element.ALIGN_MIDDLE };
        rightCell.AddElement(new Paragraph("Reporte Mensual", new Font(boldFont, 11, Font.NORMAL, ColorEncabezado)) { Alignment = Element.ALIGN_RIGHT });
        // Month name and year are printed exactly as received in the DTO.
        rightCell.AddElement(new Paragraph($"{report.MonthName} {report.Year}", new Font(baseFont, 10, Font.NORMAL, new BaseColor(80, 80, 80))) { Alignment = Element.ALIGN_RIGHT });
        headerTable.AddCell(rightCell);

        document.Add(headerTable);

        // A one-cell table holding a space, whose bottom border draws the full-width rule.
        var accentBar = new PdfPTable(1) { WidthPercentage = 100 };
        var accentCell = new PdfPCell(new Phrase(" "))
        {
            Border = Rectangle.BOTTOM_BORDER,
            BorderColor = ColorEncabezado,
            BorderWidth = 1.5f,
            PaddingBottom = 4
        };
        accentBar.AddCell(accentCell);
        document.Add(accentBar);

        document.Add(new Paragraph(" "));

        // ------------------------------------------------------------------
        // Tarjetas de resumen
        // ------------------------------------------------------------------
        var summaryTable = new PdfPTable(new float[] { 33, 33, 34 }) { WidthPercentage = 100 };

        // The first two cards show the DTO totals as given.
        summaryTable.AddCell(SummaryCard("Total Facturado", FormatCurrency(report.TotalInvoiced), fBold, fNormalGrande, ColorSubEncabezado));
        summaryTable.AddCell(SummaryCard("Pagos Recibidos", FormatCurrency(report.TotalPayments), fBold, fNormalGrande, ColorSubEncabezado));

        // A positive balance means more was collected than billed. For example, payments of 8,000
        // and invoiced 10,000 give -2,000, shown in the negative color. A balance of exactly zero
        // takes the non-negative color.
        var balance = report.TotalPayments - report.TotalInvoiced;
        var balanceColor = balance >= 0 ? new BaseColor(0, 120, 0) : new BaseColor(180, 0, 0);
        summaryTable.AddCell(SummaryCard("Balance", FormatCurrency(balance), fBold, new Font(boldFont, 10, Font.NORMAL, balanceColor), ColorSubEncabezado));

        document.Add(summaryTable);
        document.Add(new Paragraph(" "));

        // ------------------------------------------------------------------
        // Tabla de facturas
        // ------------------------------------------------------------------
        var emitidas = report.Invoices?.Where(EsEmitida).ToList() ?? new List<MonthlyInvoiceDTO>();
        // Every invoice lands in exactly one list. Those for which EsEmitida is true go to
        // emitidas, and all others, including those with a null Tipo, go to recibidas. A null
        // Invoices collection yields two empty lists.
        var recibidas = report.Invoices?.Where(x => !EsEmitida(x)).ToList() ?? new List<MonthlyInvoiceDTO>();
        // Issued invoices are split further by TipoDeComprobante. "I" goes to the income table,
        // and anything other than "I" or "P" goes to the other-documents table, so issued "P"
        // documents appear in neither. Received invoices are not split by type.
        var emitidasIngresos = emitidas.Where(x => x.TipoDeComprobante == "I").ToList();
        var emitidasOtros = emitidas.Where(x => x.TipoDeComprobante != "I" && x.TipoDeComprobante != "P").ToList();

        // A local function, so it can use document and the fonts directly. Each call draws one
        // complete table with a header, striped rows and a totals row.
        void AgregarTablaFacturas(IList<MonthlyInvoiceDTO> facturas)
        {
            // Eight relative widths matching the eight headers; each row adds eight cells in this
            // same order.
            float[] widths = { 12, 8, 7, 7, 30, 10, 13, 13 };
            var table = new PdfPTable(widths) { WidthPercentage = 100 };

            string[] headers = { "Fecha", "Tipo", "Serie", "Folio", "Contraparte", "Moneda", "SubTotal", "Total" };
            foreach (var h in headers)
            {
                table.AddCell(HeaderCell(h, fEncabezadoTabla));
            }

            bool alt = false;
            foreach (var inv in facturas)
            {
                var bgColor = alt ? ColorFilaAlterna : BaseColor.White;
                // Uses the same test as EsEmitida: issued invoices show the receiver as
                // counterparty, and all others show the issuer. Name and RFC are joined with a
                // newline that DataCellMultiline splits into two lines.
                string contraparte = inv.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) == true
                    ? $"{inv.ReceptorNombre}\n{inv.ReceptorRfc}"
                    : $"{inv.EmisorNombre}\n{inv.EmisorRfc}";

                table.AddCell(DataCell(inv.Fecha.ToString("dd/MM/yyyy"), fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(inv.Tipo ?? "", fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(inv.Serie, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(inv.Folio, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCellMultiline(contraparte, fNormal, fNormalMuted, bgColor));
                table.AddCell(DataCell(inv.Moneda, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(FormatCurrency(inv.SubTotal), fNormal, bgColor, Element.ALIGN_RIGHT));
                table.AddCell(DataCell(FormatCurrency(inv.Total), fBold, bgColor, Element.ALIGN_RIGHT));
                alt = !alt;
            }

            // The label spans six columns so the two sums sit under SubTotal and Total. Unlike the
            // payments table, these totals are summed from the rows of this table, and every call
            // here passes a non-empty list.
            table.AddCell(new PdfPCell(new Phrase("Total", fBold)) { Colspan = 6, HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.TOP_BORDER, BorderColor = ColorEncabezado, Padding = 4, BackgroundColor = ColorSubEncabezado });
            table.AddCell(TotalCell(FormatCurrency(facturas.Sum(x => x.SubTotal)), fBold));
            table.AddCell(TotalCell(FormatCurrency(facturas.Sum(x => x.Total)), fBold));
            document.Add(table);
        }

        document.Add(new Paragraph("Facturas de Ingreso", fSeccion));
        document.Add(new Paragraph(" "));

        // The income heading is always printed. The other two sections appear only when they have
        // rows.
        if (emitidasIngresos.Count == 0)
        {
            document.Add(new Paragraph("No se encontraron facturas de ingreso para este periodo.", fNormalMuted));
        }
        else
        {
            AgregarTablaFacturas(emitidasIngresos);
        }

        if (emitidasOtros.Count > 0)
        {
            // Two spacers separate a new section from the table before it.
            document.Add(new Paragraph(" "));
            document.Add(new Paragraph(" "));
            document.Add(new Paragraph("Otros Comprobantes", fSeccion));
            document.Add(new Paragraph(" "));
            AgregarTablaFacturas(emitidasOtros);
        }

        if (recibidas.Count > 0)
        {
            document.Add(new Paragraph(" "));
            document.Add(new Paragraph(" "));
            document.Add(new Paragraph("Facturas Recibidas", fSeccion));
            document.Add(new Paragraph(" "));
            AgregarTablaFacturas(recibidas);
        }

        // ------------------------------------------------------------------
        // Tabla de pagos
        // ------------------------------------------------------------------
        document.Add(new Paragraph(" "));
        document.Add(new Paragraph(" "));
        document.Add(new Paragraph("Pagos recibidos", fSeccion));
        document.Add(new Paragraph(" "));

        // Null and empty payment lists both print the no-payments message.
        if (report.Payments == null || report.Payments.Count == 0)
        {
            document.Add(new Paragraph("No se registraron pagos en este periodo.", fNormalMuted));
        }
        else
        {
            // Six columns; each payment row adds six cells in header order.
            float[] widths = { 12, 9, 30, 17, 10, 22 };
            var table = new PdfPTable(widths) { WidthPercentage = 100 };

            string[] headers = { "Fecha Pago", "Folio", "Cliente", "Método de pago", "Moneda", "Importe" };
            foreach (var h in headers)
            {
                table.AddCell(HeaderCell(h, fEncabezadoTabla));
            }

            bool alt = false;
            foreach (var pay in report.Payments)
            {
                var bgColor = alt ? ColorFilaAlterna : BaseColor.White;
                // Shows the name when it is not blank, otherwise the RFC, with the RFC again as
                // the muted second line. A payment with a blank name therefore shows its RFC
                // twice.
                var cliente = $"{(!string.IsNullOrWhiteSpace(pay.ClienteNombre) ? pay.ClienteNombre : pay.ClienteRfc)}\n{pay.ClienteRfc}";
                table.AddCell(DataCell(pay.FechaPago.ToString("dd/MM/yyyy"), fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(pay.FolioPago.ToString(), fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCellMultiline(cliente, fNormal, fNormalMuted, bgColor));
                table.AddCell(DataCell(pay.MetodoPago, fNormal, bgColor, Element.ALIGN_LEFT));
                table.AddCell(DataCell(pay.Moneda, fNormal, bgColor, Element.ALIGN_CENTER));
                table.AddCell(DataCell(FormatCurrency(pay.ImportePagado), fBold, bgColor, Element.ALIGN_RIGHT));
                alt = !alt;
            }

            // Spans five columns so the single total sits under Importe.
            var totalCell = new PdfPCell(new Phrase("Total", fBold)) { Colspan = 5, HorizontalAlignment = Element.ALIGN_RIGHT, Border = Rectangle.TOP_BORDER, BorderColor = ColorEncabezado, Padding = 4, BackgroundColor = ColorSubEncabezado };
            table.AddCell(totalCell);
            // Uses the report-level TotalPayments, the same value as the summary card and the
            // balance, instead of summing the rows.
            table.AddCell(TotalCell(FormatCurrency(report.TotalPayments), fBold));
            document.Add(table);
        }

        document.Close();
        // Read only after Close, which finishes writing the PDF into the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// Classifies by text: any Tipo containing "Emitida" in any letter case counts as issued, and a
    /// null Tipo counts as not issued.
    /// </summary>
    internal static bool EsEmitida(MonthlyInvoiceDTO inv) =>
        inv.Tipo?.Contains("Emitida", StringComparison.OrdinalIgnoreCase) ?? false;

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

    /// <summary>
    /// Splits the text on newline, putting the first part in mainFont and the second in secondFont.
    /// Split always returns at least one part, so parts[0] exists even for empty text, and any
    /// parts after the second are not shown.
    /// </summary>
    private static PdfPCell DataCellMultiline(string text, Font mainFont, Font secondFont, BaseColor bg)
    {
        var parts = text.Split('\n');
        var cell = new PdfPCell
        {
            BackgroundColor = bg,
            VerticalAlignment = Element.ALIGN_MIDDLE,
            Padding = 4,
            Border = Rectangle.BOTTOM_BORDER,
            BorderColor = new BaseColor(220, 220, 220)
        };

        // Zero spacing keeps the two lines close together inside the cell.
        cell.AddElement(new Paragraph(parts[0], mainFont) { SpacingAfter = 0 });
        if (parts.Length > 1)
        {
            cell.AddElement(new Paragraph(parts[1], secondFont) { SpacingBefore = 0 });
        }

        return cell;
    }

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
