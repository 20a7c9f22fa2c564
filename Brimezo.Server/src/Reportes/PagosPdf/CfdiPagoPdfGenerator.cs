/*
 * Renders a payment-type tax receipt model into PDF bytes with QuestPDF. Each Build method appends
 * items to one shared ColumnDescriptor, so the order of calls in Generate is the top-to-bottom
 * order on paper: header, issuer and recipient, general data, concepts, one block per payment with
 * its related documents and taxes, totals, and the stamp. The payment, totals and stamp sections
 * are skipped when their source objects are null. Static helpers format dates, serie-folio and
 * seals. GenerateQrCode builds a verification QR image with QRCoder and returns null instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace Brimezo.Server.Reportes.PagosPdf;

/// <summary>
/// Generador de PDF propio para comprobantes CFDI de tipo Pagos (P).
/// Soporta múltiples pagos por comprobante y múltiples documentos relacionados por pago.
/// </summary>
public class CfdiPagoPdfGenerator
{
    /// <summary>
    /// Colours shared by every section as hex strings. HeaderBg is also the first stripe colour of
    /// the zebra tables, alternating with LightGray.
    /// </summary>
    private const string PrimaryColor = "#003366";
    private const string AccentColor = "#0055A5";
    private const string LightGray = "#F5F5F5";
    private const string BorderColor = "#CCCCCC";
    private const string HeaderBg = "#ffffff";
    private const string TableHeaderBg = "#F0F0F0";

    /// <summary>
    /// Builds the whole document in memory and returns the finished PDF as a byte array. Emisor,
    /// Receptor and Conceptos are read later without null checks, so callers must supply them;
    /// Pagos and Timbre are optional.
    /// </summary>
    public byte[] Generate(CfdiPagoComprobante cfdi)
    {
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Only one page template is declared. QuestPDF flows the column onto as many
                // letter pages as the content needs, each with the same margin and default text
                // style.
                page.Size(PageSizes.Letter);
                page.Margin(1.5f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(8f));

                page.Content().Column(col =>
                {
                    // Four points of vertical space separate every item added to this column,
                    // including the several separate items that each payment contributes.
                    col.Spacing(4);
                    BuildHeader(col, cfdi);
                    BuildEmisorReceptor(col, cfdi);
                    BuildCfdiInfo(col, cfdi);
                    BuildConceptos(col, cfdi);
                    // Pagos is checked here, but BuildTotales is called unconditionally and keeps
                    // its own null guard.
                    if (cfdi.Pagos is not null)
                        BuildPagos(col, cfdi.Pagos);
                    BuildTotales(col, cfdi);
                    // Checking Timbre here lets BuildTimbre take it as a non-null argument. An
                    // unstamped receipt prints without QR, UUID or seals.
                    if (cfdi.Timbre is not null)
                        BuildTimbre(col, cfdi, cfdi.Timbre);
                });
            });
        });

        // The lambdas above run while GeneratePdf composes the document, so an exception thrown in
        // any Build method surfaces from this call.
        return document.GeneratePdf();
    }

    // ── Header ────────────────────────────────────────────────────────────────

    private static void BuildHeader(ColumnDescriptor col, CfdiPagoComprobante cfdi)
    {
        // The header box is split 2:1. The left part names the document type and schema version;
        // the right part shows serie-folio and the issue date. The "Tipo: Pago (P)" label is fixed
        // text and is not read from TipoDeComprobante.
        col.Item().Border(1).BorderColor(AccentColor).Background(HeaderBg).Row(row =>
        {
            row.RelativeItem(2).BorderRight(1).BorderColor(AccentColor).Padding(10).Column(c =>
            {
                c.Item().Text("COMPROBANTE FISCAL DIGITAL POR INTERNET")
                    .Bold().FontSize(9).FontColor(PrimaryColor);
                c.Item().PaddingTop(2).Text("Version: " + cfdi.Version)
                    .FontSize(7).FontColor(PrimaryColor);
                c.Item().Text("Tipo: Pago (P)").FontSize(7).FontColor(PrimaryColor);
            });
            row.RelativeItem(1).Padding(10).Column(c =>
            {
                c.Item().Text("FOLIO").FontSize(7).FontColor(AccentColor);
                // JoinSerieFolio returns the serie itself when both values are blank, so this line
                // may print nothing.
                c.Item().Text(JoinSerieFolio(cfdi.Serie, cfdi.Folio))
                    .Bold().FontSize(12).FontColor(PrimaryColor);
                c.Item().PaddingTop(4).Text("FECHA DE EMISION").FontSize(7).FontColor(AccentColor);
                // FormatDate reformats a parseable timestamp to day/month/year with 24-hour time
                // and otherwise prints the raw string.
                c.Item().Text(FormatDate(cfdi.Fecha)).FontSize(8).FontColor(PrimaryColor);
            });
        });
    }

    // ── Emisor / Receptor ─────────────────────────────────────────────────────

    private static void BuildEmisorReceptor(ColumnDescriptor col, CfdiPagoComprobante cfdi)
    {
        // Two equal halves separated by a right border: issuer on the left, recipient on the
        // right. Each half opens with a title row that carries a narrow coloured bar.
        col.Item().Border(1).BorderColor(BorderColor).Row(row =>
        {
            row.RelativeItem(1).BorderRight(1).BorderColor(BorderColor).Padding(8).Column(c =>
            {
                c.Item().Row(r =>
                {
                    // A three-point constant item with only a background acts as a vertical accent
                    // bar beside the title.
                    r.ConstantItem(3).Background(PrimaryColor);
                    r.RelativeItem().Background(HeaderBg).Padding(3)
                        .Text("DATOS DEL EMISOR").Bold().FontSize(8).FontColor(PrimaryColor);
                });
                c.Item().PaddingTop(4).Text(cfdi.Emisor.Nombre).Bold().FontSize(8);
                c.Item().PaddingTop(2).Row(r =>
                {
                    r.AutoItem().Text("RFC: ").Bold().FontSize(7);
                    r.RelativeItem().Text(cfdi.Emisor.Rfc).FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.AutoItem().Text("Regimen Fiscal: ").Bold().FontSize(7);
                    // The regime is not printed as a raw code. The display text comes from
                    // CfdiPagoPdfParser.GetRegimenFiscal, given the code.
                    r.RelativeItem().Text(CfdiPagoPdfParser.GetRegimenFiscal(cfdi.Emisor.RegimenFiscal)).FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.AutoItem().Text("Lugar de Expedicion: ").Bold().FontSize(7);
                    // The issuer half shows the place of issue taken from the receipt itself, not
                    // from Emisor.
                    r.RelativeItem().Text(cfdi.LugarExpedicion).FontSize(7);
                });
            });
            row.RelativeItem(1).Padding(8).Column(c =>
            {
                c.Item().Row(r =>
                {
                    r.ConstantItem(3).Background(AccentColor);
                    r.RelativeItem().Background(HeaderBg).Padding(3)
                        .Text("DATOS DEL RECEPTOR").Bold().FontSize(8).FontColor(AccentColor);
                });
                c.Item().PaddingTop(4).Text(cfdi.Receptor.Nombre).Bold().FontSize(8);
                c.Item().PaddingTop(2).Row(r =>
                {
                    r.AutoItem().Text("RFC: ").Bold().FontSize(7);
                    r.RelativeItem().Text(cfdi.Receptor.Rfc).FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.AutoItem().Text("Regimen Fiscal: ").Bold().FontSize(7);
                    // The recipient's regime is read from RegimenFiscalReceptor, a different
                    // property from the issuer's RegimenFiscal, but it goes through the same
                    // lookup.
                    r.RelativeItem().Text(CfdiPagoPdfParser.GetRegimenFiscal(cfdi.Receptor.RegimenFiscalReceptor)).FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.AutoItem().Text("Uso CFDI: ").Bold().FontSize(7);
                    // The CFDI use code is likewise turned into display text by
                    // CfdiPagoPdfParser.GetUsoCFDI before printing.
                    r.RelativeItem().Text(CfdiPagoPdfParser.GetUsoCFDI(cfdi.Receptor.UsoCFDI)).FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.AutoItem().Text("C.P.: ").Bold().FontSize(7);
                    r.RelativeItem().Text(cfdi.Receptor.DomicilioFiscalReceptor).FontSize(7);
                });
            });
        });
    }

    // ── CFDI Info ─────────────────────────────────────────────────────────────

    private static void BuildCfdiInfo(ColumnDescriptor col, CfdiPagoComprobante cfdi)
    {
        // Three equal-width label/value pairs on one shaded strip.
        col.Item().Border(1).BorderColor(BorderColor).Background(LightGray).Padding(6).Row(row =>
        {
            row.RelativeItem().Row(r =>
            {
                r.AutoItem().Text("Tipo de Comprobante: ").Bold().FontSize(7);
                // The suffix " - Pago" is appended whatever TipoDeComprobante contains, so a value
                // of P prints as "P - Pago".
                r.RelativeItem().Text(cfdi.TipoDeComprobante + " - Pago").FontSize(7);
            });
            row.RelativeItem().Row(r =>
            {
                r.AutoItem().Text("Moneda: ").Bold().FontSize(7);
                r.RelativeItem().Text(cfdi.Moneda).FontSize(7);
            });
            row.RelativeItem().Row(r =>
            {
                r.AutoItem().Text("Exportacion: ").Bold().FontSize(7);
                r.RelativeItem().Text(cfdi.Exportacion).FontSize(7);
            });
        });
    }

    // ── Conceptos ─────────────────────────────────────────────────────────────

    private static void BuildConceptos(ColumnDescriptor col, CfdiPagoComprobante cfdi)
    {
        // The section title and its table are wrapped in one column item, so the outer 4-point
        // spacing does not separate them.
        col.Item().Column(c =>
        {
            // Encabezado de sección
            c.Item().Row(r =>
            {
                r.ConstantItem(4).Background(PrimaryColor);
                r.RelativeItem().Background(HeaderBg).Padding(4)
                    .Text("CONCEPTOS").Bold().FontSize(8).FontColor(PrimaryColor);
            });

            c.Item().Border(1).BorderColor(BorderColor).Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    // Widths are in points. The six fixed columns take 340 points, and the
                    // description column absorbs the rest of the page width.
                    cols.ConstantColumn(70);  // Clave P/S
                    cols.ConstantColumn(50);  // Clave Unidad
                    cols.ConstantColumn(40);  // Cantidad
                    cols.RelativeColumn(1);   // Descripcion
                    cols.ConstantColumn(70);  // Valor Unitario
                    cols.ConstantColumn(70);  // Importe
                    cols.ConstantColumn(40);  // ObjetoImp
                });

                // Header cells repeat at the top of every page the table spans. The seven header
                // cells must stay in the same order as ColumnsDefinition.
                table.Header(header =>
                {
                    var headerStyle = TextStyle.Default.FontSize(7f).Bold().FontColor(PrimaryColor);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Clave P/S").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Clave Unid.").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Cantidad").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Descripcion").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Valor Unitario").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Importe").Style(headerStyle);
                    header.Cell()
                        .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                        .Text("Obj.Imp.").Style(headerStyle);
                });

                // Starting at true makes the first row HeaderBg, the second LightGray, and so on.
                // The flag flips once per concepto, after its seven cells.
                var isAlt = true;
                foreach (var concepto in cfdi.Conceptos)
                {
                    var bg = isAlt ? HeaderBg : LightGray;
                    // QuestPDF places cells left to right and wraps after seven. Each concepto
                    // must add exactly seven cells, or every following row shifts by one column.
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .Text(concepto.ClaveProdServ).FontSize(7);
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .Text(concepto.ClaveUnidad).FontSize(7);
                    // Quantity is printed with two decimals, so 1 shows as 1.00 and 2.5 as 2.50.
                    // No culture is passed, so the current culture supplies the separators.
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .AlignRight().Text(concepto.Cantidad.ToString("N2")).FontSize(7);
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .Text(concepto.Descripcion).FontSize(7);
                    // The dollar sign is a literal prefix, not a culture currency symbol. Under
                    // comma grouping, 1234.5 renders as $1,234.50.
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .AlignRight().Text($"${concepto.ValorUnitario:N2}").FontSize(7);
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .AlignRight().Text($"${concepto.Importe:N2}").FontSize(7);
                    table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                        .AlignCenter().Text(concepto.ObjetoImp).FontSize(7);
                    isAlt = !isAlt;
                }
            });
        });
    }

    // ── Sección de Pagos ──────────────────────────────────────────────────────

    private static void BuildPagos(ColumnDescriptor col, CfdiPagoPagos pagos)
    {
        // Each payment adds up to three separate items to the outer column: its data block, its
        // related-documents table and, when it has transferred taxes, a tax table. Because they
        // are separate items, page breaks and the 4-point spacing can fall between them.
        foreach (var pago in pagos.Pagos)
        {
            // The payment block is bordered. It holds a title row and a shaded row of three
            // columns: date and form, currency and exchange rate, and amount.
            col.Item().Border(1).BorderColor(BorderColor).Column(c =>
            {
                // Encabezado del pago
                c.Item().Row(r =>
                {
                    r.ConstantItem(4).Background(PrimaryColor);
                    r.RelativeItem().Background(HeaderBg).Padding(4)
                        .Text("DATOS DEL PAGO").Bold().FontSize(8).FontColor(PrimaryColor);
                });

                // Fecha / Forma / Moneda / Monto
                c.Item().Background(LightGray).Padding(6).Row(row =>
                {
                    row.RelativeItem().Column(inner =>
                    {
                        inner.Item().Row(r =>
                        {
                            r.AutoItem().Text("Fecha de Pago: ").Bold().FontSize(7);
                            r.RelativeItem().Text(FormatDate(pago.FechaPago)).FontSize(7);
                        });
                        inner.Item().Row(r =>
                        {
                            r.AutoItem().Text("Forma de Pago: ").Bold().FontSize(7);
                            // The payment form code is shown through
                            // CfdiPagoPdfParser.GetFormaDePago rather than printed raw.
                            r.RelativeItem().Text(CfdiPagoPdfParser.GetFormaDePago(pago.FormaDePagoP)).FontSize(7);
                        });
                    });
                    row.RelativeItem().Column(inner =>
                    {
                        inner.Item().Row(r =>
                        {
                            r.AutoItem().Text("Moneda: ").Bold().FontSize(7);
                            r.RelativeItem().Text(pago.MonedaP).FontSize(7);
                        });
                        inner.Item().Row(r =>
                        {
                            r.AutoItem().Text("Tipo de Cambio: ").Bold().FontSize(7);
                            // The exchange rate uses four decimals, so a rate of 1 prints as
                            // 1.0000.
                            r.RelativeItem().Text(pago.TipoCambioP.ToString("N4")).FontSize(7);
                        });
                    });
                    row.RelativeItem().Column(inner =>
                    {
                        inner.Item().Row(r =>
                        {
                            r.AutoItem().Text("Monto: ").Bold().FontSize(7);
                            // The amount is bold, larger than the other values, and followed by
                            // the payment currency, e.g. $5,800.00 MXN.
                            r.RelativeItem().Text($"${pago.Monto:N2} {pago.MonedaP}").Bold().FontSize(9);
                        });
                    });
                });
            });

            // ── Documentos Relacionados ───────────────────────────────────
            col.Item().Column(c =>
            {
                // Title row for the related documents. It uses the accent colour where the payment
                // title uses the primary one.
                c.Item().Row(r =>
                {
                    r.ConstantItem(4).Background(AccentColor);
                    r.RelativeItem().Background(HeaderBg).Padding(4)
                        .Text("DOCUMENTOS RELACIONADOS").Bold().FontSize(8).FontColor(AccentColor);
                });

                c.Item().Border(1).BorderColor(BorderColor).Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The UUID column is the only relative one. It takes all width left after
                        // the 345 fixed points of the other seven columns.
                        cols.RelativeColumn(3);    // UUID
                        cols.ConstantColumn(35);   // Serie
                        cols.ConstantColumn(45);   // Folio
                        cols.ConstantColumn(35);   // Moneda
                        cols.ConstantColumn(35);   // Parcialidad
                        cols.ConstantColumn(65);   // Saldo Ant.
                        cols.ConstantColumn(65);   // Imp. Pagado
                        cols.ConstantColumn(65);   // Saldo Insol.
                    });

                    // The header style is built once, outside the Header callback, and every
                    // header cell captures it. It is 6.5 points so the labels fit the narrow
                    // columns.
                    var headerStyle = TextStyle.Default.FontSize(6.5f).Bold().FontColor(PrimaryColor);
                    table.Header(header =>
                    {
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("UUID Documento").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Serie").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Folio").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Moneda").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Parcial").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Saldo Ant.").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Imp. Pagado").Style(headerStyle);
                        header.Cell()
                            .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(2)
                            .Text("Saldo Insol.").Style(headerStyle);
                    });

                    // Same zebra scheme as the concepts table, with its own flag, so each
                    // payment's table starts on the HeaderBg row.
                    var isAltDr = true;
                    foreach (var dr in pago.DoctosRelacionados)
                    {
                        var bg = isAltDr ? HeaderBg : LightGray;
                        // The document UUID is set one point smaller than the other cells in its
                        // row, which keeps more of the long identifier on one line.
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .Text(dr.IdDocumento).FontSize(6);
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignCenter().Text(dr.Serie).FontSize(7);
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignCenter().Text(dr.Folio).FontSize(7);
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignCenter().Text(dr.MonedaDR).FontSize(7);
                        // The installment number is formatted with the invariant culture, unlike
                        // the amounts in the cells around it.
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignCenter().Text(dr.NumParcialidad.ToString(CultureInfo.InvariantCulture)).FontSize(7);
                        // Previous balance, amount paid and remaining balance are printed as
                        // stored and are not cross-checked. For example, 1,000.00, 400.00 and
                        // 600.00 appear exactly as given.
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignRight().Text($"${dr.ImpSaldoAnt:N2}").FontSize(7);
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignRight().Text($"${dr.ImpPagado:N2}").FontSize(7);
                        table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(BorderColor).Padding(2)
                            .AlignRight().Text($"${dr.ImpSaldoInsoluto:N2}").FontSize(7);
                        isAltDr = !isAltDr;
                    }
                });
            });

            // ── Impuestos del Pago ────────────────────────────────────────
            if (pago.TrasladosP.Any())
            {
                // This tax section is emitted only when TrasladosP has at least one entry, so a
                // payment with none gets no empty table.
                col.Item().Border(1).BorderColor(BorderColor).Column(trasSection =>
                {
                    trasSection.Item().Row(r =>
                    {
                        r.ConstantItem(4).Background(PrimaryColor);
                        r.RelativeItem().Background(HeaderBg).Padding(4)
                            .Text("IMPUESTOS DEL PAGO").Bold().FontSize(8).FontColor(PrimaryColor);
                    });

                    trasSection.Item().Padding(6).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // The tax name column takes whatever remains after four 80-point
                            // columns, 320 points in all.
                            cols.RelativeColumn(1);   // Impuesto
                            cols.ConstantColumn(80);  // Tipo Factor
                            cols.ConstantColumn(80);  // Tasa/Cuota
                            cols.ConstantColumn(80);  // Base
                            cols.ConstantColumn(80);  // Importe
                        });

                        var headerStyle = TextStyle.Default.FontSize(7f).Bold().FontColor(PrimaryColor);
                        table.Header(header =>
                        {
                            header.Cell()
                                .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                                .Text("Impuesto").Style(headerStyle);
                            header.Cell()
                                .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                                .Text("Tipo Factor").Style(headerStyle);
                            header.Cell()
                                .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                                .Text("Tasa/Cuota").Style(headerStyle);
                            header.Cell()
                                .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                                .Text("Base").Style(headerStyle);
                            header.Cell()
                                .Background(TableHeaderBg).BorderBottom(1).BorderColor(AccentColor).Padding(3)
                                .Text("Importe").Style(headerStyle);
                        });

                        // Rows here have no alternating background, only a bottom rule.
                        foreach (var traslado in pago.TrasladosP)
                        {
                            // Only code 002 is translated, to the label IVA. Every other tax code
                            // prints as its raw code.
                            var impuestoNombre = traslado.ImpuestoP == "002" ? "IVA" : traslado.ImpuestoP;
                            table.Cell().BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                                .Text(impuestoNombre).FontSize(7);
                            table.Cell().BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                                .Text(traslado.TipoFactorP).FontSize(7);
                            // TasaOCuotaP is treated as a fraction: 0.16 becomes 16 and prints as
                            // "16%". N0 drops decimals, so a fractional percentage is rounded to a
                            // whole number.
                            table.Cell().BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                                .AlignRight().Text($"{traslado.TasaOCuotaP * 100:N0}%").FontSize(7);
                            table.Cell().BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                                .AlignRight().Text($"${traslado.BaseP:N2}").FontSize(7);
                            table.Cell().BorderBottom(0.5f).BorderColor(BorderColor).Padding(3)
                                .AlignRight().Text($"${traslado.ImporteP:N2}").FontSize(7);
                        }
                    });
                });
            }
        }
    }

    // ── Totales ───────────────────────────────────────────────────────────────

    private static void BuildTotales(ColumnDescriptor col, CfdiPagoComprobante cfdi)
    {
        // Without the Pagos complement there are no totals to show, so the whole section is
        // omitted. This guard is needed because Generate calls the method without checking.
        if (cfdi.Pagos is null) return;

        // Totales is read without a null check, so a non-null Pagos must carry a totals object.
        var totales = cfdi.Pagos.Totales;

        col.Item().Border(1).BorderColor(BorderColor).Row(row =>
        {
            // The left two thirds hold only the section title on a shaded background. The figures
            // sit in the right third.
            row.RelativeItem(2).Background(LightGray).Padding(8).Column(c =>
            {
                c.Item().Text("RESUMEN DE TOTALES").Bold().FontSize(8).FontColor(PrimaryColor);
            });

            row.RelativeItem(1).Padding(8).Column(c =>
            {
                c.Item().Row(r =>
                {
                    // Only the 16% VAT base and tax totals are listed here, each right-aligned in
                    // an 80-point slot.
                    r.RelativeItem().Text("Total Traslados Base IVA 16%:").FontSize(7);
                    r.ConstantItem(80).AlignRight()
                        .Text($"${totales.TotalTrasladosBaseIVA16:N2}").FontSize(7);
                });
                c.Item().Row(r =>
                {
                    r.RelativeItem().Text("Total Traslados IVA 16%:").FontSize(7);
                    r.ConstantItem(80).AlignRight()
                        .Text($"${totales.TotalTrasladosImpuestoIVA16:N2}").FontSize(7);
                });
                // A top rule separates the grand total of all payments, which is printed bold and
                // larger.
                c.Item().BorderTop(1).BorderColor(BorderColor).PaddingTop(4).Row(r =>
                {
                    r.RelativeItem().Text("MONTO TOTAL DE PAGOS:").Bold().FontSize(8);
                    r.ConstantItem(80).AlignRight()
                        .Text($"${totales.MontoTotalPagos:N2}").Bold().FontSize(9).FontColor(PrimaryColor);
                });
            });
        });
    }

    // ── Timbre Fiscal ─────────────────────────────────────────────────────────

    private static void BuildTimbre(ColumnDescriptor col, CfdiPagoComprobante cfdi, CfdiPagoTimbre timbre)
    {
        // The QR is produced before layout. A null result from GenerateQrCode drops the image, and
        // the stamp details take the full row.
        var qrBytes = GenerateQrCode(cfdi, timbre);

        col.Item().Border(1).BorderColor(BorderColor).Column(c =>
        {
            c.Item().Row(r =>
            {
                r.ConstantItem(4).Background(PrimaryColor);
                r.RelativeItem().Background(HeaderBg).Padding(4)
                    .Text("TIMBRE FISCAL DIGITAL").Bold().FontSize(8).FontColor(PrimaryColor);
            });

            c.Item().Padding(6).Row(row =>
            {
                // When the image exists, it occupies a fixed 90-point item scaled to fit its area.
                if (qrBytes is not null)
                    row.ConstantItem(90).Padding(4).Image(qrBytes, ImageScaling.FitArea);

                row.RelativeItem().Padding(4).Column(inner =>
                {
                    inner.Item().Row(r =>
                    {
                        r.AutoItem().Text("UUID: ").Bold().FontSize(7);
                        r.RelativeItem().Text(timbre.UUID).FontSize(7).FontColor(AccentColor);
                    });
                    inner.Item().PaddingTop(2).Row(r =>
                    {
                        r.AutoItem().Text("Fecha de Timbrado: ").Bold().FontSize(7);
                        r.RelativeItem().Text(FormatDate(timbre.FechaTimbrado)).FontSize(7);
                    });
                    inner.Item().Row(r =>
                    {
                        r.AutoItem().Text("RFC Prov. Certificacion: ").Bold().FontSize(7);
                        r.RelativeItem().Text(timbre.RfcProvCertif).FontSize(7);
                    });
                    inner.Item().Row(r =>
                    {
                        r.AutoItem().Text("No. Certificado Emisor: ").Bold().FontSize(7);
                        // The issuer certificate number comes from the receipt, while the SAT
                        // certificate number below comes from the stamp.
                        r.RelativeItem().Text(cfdi.NoCertificado).FontSize(7);
                    });
                    inner.Item().Row(r =>
                    {
                        r.AutoItem().Text("No. Certificado SAT: ").Bold().FontSize(7);
                        r.RelativeItem().Text(timbre.NoCertificadoSAT).FontSize(7);
                    });
                });
            });

            // Sellos
            c.Item().BorderTop(0.5f).BorderColor(BorderColor).Padding(6).Column(inner =>
            {
                inner.Item().Text("Sello Digital del CFDI:").Bold().FontSize(7);
                // Both seals pass through TruncateSeal with a 160-character limit and print in
                // small grey type. Longer seals end in an ellipsis.
                inner.Item().Text(TruncateSeal(timbre.SelloCFD, 160))
                    .FontSize(5.5f).FontColor("#666666");
                inner.Item().PaddingTop(4).Text("Sello del SAT:").Bold().FontSize(7);
                inner.Item().Text(TruncateSeal(timbre.SelloSAT, 160))
                    .FontSize(5.5f).FontColor("#666666");
            });

            // Leyenda
            c.Item().Background(LightGray).Padding(4)
                .Text("Este documento es una representacion impresa de un CFDI. " +
                      "Verifique en: https://verificacfdi.facturaelectronica.sat.gob.mx")
                .FontSize(6).FontColor("#888888").Italic();
        });
    }

    // ── QR ────────────────────────────────────────────────────────────────────

    private static byte[]? GenerateQrCode(CfdiPagoComprobante cfdi, CfdiPagoTimbre timbre)
    {
        // Any exception while building the QR content or image is caught, so QR generation never
        // aborts the PDF.
        try
        {
            // The fe parameter takes the last eight characters of SelloCFD. A 344-character seal
            // yields characters 336 to 343; a seal shorter than eight characters is used whole.
            var sello = timbre.SelloCFD.Length >= 8
                ? timbre.SelloCFD[^8..]
                : timbre.SelloCFD;

            // Para Tipo P usamos el MontoTotalPagos del campo Pagos; si está vacío sumamos los pagos
            var total = cfdi.Pagos?.Totales.MontoTotalPagos > 0
                ? cfdi.Pagos.Totales.MontoTotalPagos
                : (cfdi.Pagos?.Pagos.Sum(x => x.Monto) ?? cfdi.Total);

            // The total above prefers Totales.MontoTotalPagos when it is positive. If Pagos is
            // null, the lifted comparison is false and the sum is null, so cfdi.Total is used. If
            // the total is zero, the payment amounts are summed, e.g. payments of 1000 and 500
            // give 1500. The tt value is written with six decimals and a dot, so 1500 becomes
            // 1500.000000.
            var qrContent = $"https://verificacfdi.facturaelectronica.sat.gob.mx/default.aspx" +
                $"?id={timbre.UUID}" +
                $"&re={cfdi.Emisor.Rfc}" +
                $"&rr={cfdi.Receptor.Rfc}" +
                $"&tt={total.ToString("F6", CultureInfo.InvariantCulture)}" +
                $"&fe={sello}";

            // Error correction level M is used, and GetGraphic(4) draws each module as four pixels
            // and returns PNG bytes that QuestPDF embeds directly. The using declarations dispose
            // the generator and data once the bytes are taken.
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(qrContent, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            return png.GetGraphic(4);
        }
        catch
        {
            // Returning null tells BuildTimbre to leave out the image instead of failing the
            // document.
            return null;
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string FormatDate(string iso)
    {
        // Parsing uses the invariant culture with AssumeLocal. A timestamp without an offset is
        // read as local time, and one with an offset is converted to local time before formatting.
        if (DateTime.TryParse(
                iso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var dt))
            return dt.ToString("dd/MM/yyyy HH:mm:ss");
        // Text that does not parse is returned unchanged, so the raw value still prints.
        return iso;
    }

    /// <summary>
    /// Combines serie and folio. "A" and "123" give "A-123", a blank serie gives "123", and a blank
    /// folio gives "A". When both are blank, the serie is returned as is and may be null or
    /// whitespace.
    /// </summary>
    private static string? JoinSerieFolio(string? serie, string folio)
    {
        if (!string.IsNullOrWhiteSpace(serie) && !string.IsNullOrWhiteSpace(folio))
            return serie + "-" + folio;
        if (!string.IsNullOrWhiteSpace(folio))
            return folio;
        return serie;
    }

    /// <summary>
    /// Returns an empty string for null and leaves seals of up to maxLen characters untouched.
    /// Longer seals keep their first maxLen characters and gain "...", so a 344-character seal
    /// becomes 163 characters.
    /// </summary>
    private static string TruncateSeal(string? seal, int maxLen = 160)
    {
        if (string.IsNullOrEmpty(seal) || seal.Length <= maxLen)
            return seal ?? string.Empty;
        return seal[..maxLen] + "...";
    }
}
