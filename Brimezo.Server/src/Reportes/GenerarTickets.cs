/*
 * Builds PDF documents in memory with iTextSharp and returns each one as a byte array: sales
 * tickets, a monthly invoice list, a barcode label, a payroll receipt, a return coupon and a
 * transfer slip. Every public generator follows the same sequence. It creates a Document with a
 * page size and margins, binds a PdfWriter to a MemoryStream, may attach one of the nested
 * page-event objects, and opens the document. It then fills a single locked-width PdfPTable
 * through Detalle, adds the table, closes the document and copies the stream bytes. The nested
 * PdfPageEventHelper subclasses override OnEndPage to draw a header table, and in two of them a
 * full-page background image, on each finished page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BarcodeLib;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.CFDI33;
using Brimezo.Shared.Models.Reporteador;
using QRCodeEncoderLibrary;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models;

namespace Brimezo.Server.Reportes
{
    /// <summary>
    /// Clase para generar PDF de tickets, etiquetas, recibos y reportes
    /// </summary>
    public class GenerarTickets
    {
        private readonly ApplicationDbContext context;
        /// <summary>
        /// Loads an image from a file path and hands it to ImageToCell, so the image is scaled by a
        /// percentage and placed in a borderless, vertically centred cell; a scale of 50 draws it
        /// at half its natural size.
        /// </summary>
        private static PdfPCell ImageCell(string path, float scale, int align)
        {
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(path);
            return ImageToCell(scale, align, image);
        }

        /// <summary>
        /// Chooses a percentage so every logo is drawn at the same width whatever its pixel size.
        /// Rendered width = ancho × escala / 100 = 0.68 × px points; with px = 180 and a 600-pixel
        /// image, escala = 68 × 180 / 600 = 20.4 and the width is 122.4 points. Height follows the
        /// image's aspect ratio, and the cell is left-aligned (align 0).
        /// </summary>
        private static PdfPCell LogoCell(string path, int px)
        {
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(path);
            float ancho = image.Width;
            float alto = image.Height;
            float altoCell = 68f;
            // escala is a percentage for ScalePercent, so ancho cancels out of the final width;
            // only px changes the drawn size.
            float escala = altoCell * px / ancho;
            return ImageToCell(escala, 0, image);
        }

        /// <summary>
        /// Byte-array version of the logo sizing, used by PdfPageEvents.OnEndPage when LogoBytes is
        /// provided; it uses the same formula, so px = 180 again gives a 122.4-point-wide logo.
        /// </summary>
        private static PdfPCell LogoCell(byte[] bytes, int px)
        {
            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(bytes);
            float ancho = image.Width;
            float altoCell = 68f;
            float escala = altoCell * px / ancho;
            return ImageToCell(escala, 0, image);
        }

        /// <summary>
        /// Applies the scale to the given image object itself, then wraps it in a cell with white
        /// borders, middle vertical alignment and no top or bottom padding, so barcode and logo
        /// rows stay as tall as the image.
        /// </summary>
        private static PdfPCell ImageToCell(float scale, int align, iTextSharp.text.Image image)
        {
            // ScalePercent changes the image instance in place, so calling this twice on one image
            // keeps only the last scale.
            image.ScalePercent(scale);
            return new PdfPCell(image)
            {
                BorderColor = BaseColor.White,
                VerticalAlignment = Element.ALIGN_MIDDLE,
                HorizontalAlignment = align,
                PaddingBottom = 0f,
                PaddingTop = 0f
            };
        }

        /// <summary>
        /// Base text cell for every row the generators add: top-aligned, white borders, 2 points of
        /// bottom padding and no top padding, with the horizontal alignment given by the caller.
        /// </summary>
        private static PdfPCell PhraseCell(Phrase phrase, int align)
        {
            return new PdfPCell(phrase)
            {
                BorderColor = iTextSharp.text.BaseColor.White,
                VerticalAlignment = PdfPCell.ALIGN_TOP,
                HorizontalAlignment = align,
                PaddingBottom = 2f,
                PaddingTop = 0f
            };
        }

        /// <summary>
        /// Appends one text cell in Arial at the given size, where Tipo is the iTextSharp font
        /// style (0 normal, 1 bold). The cell spans ColSpan columns, and its border is removed
        /// entirely. iTextSharp fills tables row by row, so the ColSpan values of consecutive calls
        /// must add up to the table's column count to close each row. For example, on a 5-column
        /// ticket 1 + 2 + 1 + 1 makes one row, and a span of 5 is a full-width line.
        /// </summary>
        public static void Detalle(ref PdfPTable table, BaseColor FontColor, string Value, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
        {
            var cell = PhraseCell(new Phrase(Value, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
            // Colspan is set only above 1 because a new cell already spans one column; zero or
            // negative values therefore leave a one-column cell.
            if (ColSpan > 1)
            {
                cell.Colspan = ColSpan;
            }
            cell.VerticalAlignment = VerticalAlignment;
            // Unlike the Detalle copies inside the page-event classes, this version sets Border to
            // 0, so ticket rows show no cell edges at all.
            cell.Border = 0;
            table.AddCell(cell);
        }

        /// <summary>
        /// Builds a heading cell with a filled background. The top, left and right borders take the
        /// background colour so they blend into the fill, and only a 0.4-point bottom border in
        /// LineColor shows as an underline. Column spanning and vertical alignment follow the same
        /// rules as Detalle.
        /// </summary>
        public static void TitDetalle(ref PdfPTable table, BaseColor FontColor, BaseColor BackColor, BaseColor LineColor, string Title, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
        {
            var cell = PhraseCell(new Phrase(Title, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
            cell.BorderColorBottom = LineColor;
            cell.BorderColorLeft = BackColor;
            cell.BorderColorRight = BackColor;
            cell.BorderColorTop = BackColor;
            cell.BorderWidthBottom = .4f;
            cell.BackgroundColor = BackColor;
            if (ColSpan > 1)
            {
                cell.Colspan = ColSpan;
            }
            cell.VerticalAlignment = VerticalAlignment;
            table.AddCell(cell);
        }

        ///<summary>
        ///Genera el ticket de venta: crea la tabla y agrega los elementos con <see cref="GenerarTickets.Detalle"/>
        ///para después mostrarlos en el PDF.
        ///</summary> 
        public static byte[] Venta(List<Orden> Comp, TicketVenta EncAtPie)
        {
            // The sales ticket page is 225 points wide by 2000 points tall, one long strip for a
            // narrow receipt; content beyond 2000 points continues on a new page of the same size.
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(225f, 2000f);
            // Margins are left 10, right 0, top 60 and bottom 0; the 60-point top band is where
            // the page event draws its header, so body rows start below it.
            Document doc = new Document(iTextPageSize, 10, 0, 60, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                // Binding the writer to the stream before Open makes everything the document
                // receives go into ms.
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);

                //EVENTO
                PdfPageEvents evento = new PdfPageEvents
                {
                    cfdi33 = Comp

                };
                // The event holds the orders in cfdi33, but LogoBytes is not set here, so
                // OnEndPage puts an empty cell where the logo would go.
                writer.PageEvent = evento;

                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;
                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                // Open must come after the writer and event are attached; cells can only be added
                // to the document after this call.
                doc.Open();
                //ENCABEZADO DE LA TABLA
                PdfPTable TableEnc = null;
                // Five columns: quantity, a two-column description, a narrow "$" column and the
                // amount.
                table = new PdfPTable(5);
                // Relative widths that add up to 1.0. Against the locked 205-point width they give
                // about 29.7, 58.4, 58.4, 4.1 and 54.3 points, so the "$ " cells sit in the
                // 4.1-point fourth column just left of the amounts.
                table.SetWidths(new float[] { 0.145f, 0.285f, 0.285f, 0.020f, 0.265f });
                table.TotalWidth = 205;
                // LockedWidth makes TotalWidth an absolute size in points instead of a percentage
                // of the page; 205 fits inside the 215 points left between the 10-point left
                // margin and the page edge.
                table.LockedWidth = true;
                table.SpacingBefore = 4f;
                // 0 aligns the table to the left margin.
                table.HorizontalAlignment = 0;
                //CONTENIDO DE LA TABLA

                string linea = "======================================\n";
                // Every order is written into the same table one after another: a header block,
                // one row per cart item and three total rows. Several orders therefore stack on
                // one long strip and share the footer added after the loop.
                foreach (var Comprobante in Comp)
                {
                    //TABLA DE ENCABEZADO DE LA VENTA
                    Detalle(ref table, Color, EncAtPie.Encabezado, PdfPCell.ALIGN_CENTER, 9, 0, 5);
                    Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    // The timestamp is the moment the PDF is generated, formatted with the current
                    // culture's full date and short time pattern ("f"), not a date stored on the
                    // order.
                    Detalle(ref table, Color, DateTime.Now.ToString("f"), PdfPCell.ALIGN_RIGHT, 9, 0, 5);

                    Detalle(ref table, Color, linea, PdfPCell.ALIGN_CENTER, 9, 0, 5);

                    Detalle(ref table, Color, "Caja: 1 - Ticket: 1", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    Detalle(ref table, Color, "Cajero: " + EncAtPie.Atendio, PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    // Cliente and Nombre are dereferenced with ToString, so a null client or null
                    // name throws NullReferenceException and no PDF is returned.
                    Detalle(ref table, Color, "Cliente: " + Comprobante.Cliente.Nombre.ToString(), PdfPCell.ALIGN_LEFT, 9, 0, 5);

                    Detalle(ref table, Color, linea, PdfPCell.ALIGN_CENTER, 9, 0, 5);

                    // Column header row whose spans add up to 5 (1 + 2 + 1 + 1); the empty fourth
                    // cell keeps "Importe" above the amount column rather than the "$" column.
                    Detalle(ref table, Color, "Cant", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                    Detalle(ref table, Color, "Descripcion", PdfPCell.ALIGN_CENTER, 9, 0, 2);
                    Detalle(ref table, Color, "", PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    Detalle(ref table, Color, "Importe", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                    //TABLA DENTRO DE LA TABLA VENTA
                    foreach (ArticuloCarrito Renglon in Comprobante.Carrito.Articulos)
                    {
                        // Each item fills exactly one row with the same 1 + 2 + 1 + 1 spans as the
                        // header, so the columns stay aligned.
                        Detalle(ref table, Color, Renglon.Cantidad.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);

                        // The description carries the unit price in parentheses; a product named
                        // "Cafe" priced 25.50 prints as "Cafe (PU:25.50)", using the current
                        // culture's number format.
                        Detalle(ref table, Color, Renglon.Producto.Nombre + " (PU:" + Renglon.Producto.Precio_de_Venta.ToString() + ")", PdfPCell.ALIGN_LEFT, 9, 0, 2);

                        Detalle(ref table, Color, "$ ", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                        Detalle(ref table, Color, Renglon.Total.ToString(), PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    }

                    //Totales SubTotal, IVA, TOTAL
                    Detalle(ref table, Color, "SubTotal", PdfPCell.ALIGN_RIGHT, 9, 0, 3);
                    Detalle(ref table, Color, "$ ", PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    // Carrito.Subtotal is treated as the tax-inclusive amount. With Subtotal 116
                    // and Impuestos 16 the ticket shows SubTotal 100, IVA 16 and Total 116.
                    Detalle(ref table, Color, (Comprobante.Carrito.Subtotal - Comprobante.Carrito.Impuestos).ToString(), PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                    Detalle(ref table, Color, "IVA", PdfPCell.ALIGN_RIGHT, 9, 0, 3);
                    Detalle(ref table, Color, "$ ", PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    Detalle(ref table, Color, Comprobante.Carrito.Impuestos.ToString(), PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                    Detalle(ref table, Color, "Total", PdfPCell.ALIGN_RIGHT, 9, 0, 3);
                    Detalle(ref table, Color, "$ ", PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    // The Total line prints Carrito.Subtotal unchanged, which is why the SubTotal
                    // line above subtracts the tax.
                    Detalle(ref table, Color, Comprobante.Carrito.Subtotal.ToString(), PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                }

                ////TABLA DE PIE DE LA VENTA
                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                Detalle(ref table, Color, EncAtPie.Pie, PdfPCell.ALIGN_CENTER, 9, 0, 5);
                // The whole table is added in one call; if it grows beyond the page height
                // iTextSharp splits it across pages, and OnEndPage runs for each page.
                doc.Add(table);
                // Close finishes the PDF and writes its trailer into ms; reading the bytes before
                // this would return an incomplete file.
                doc.Close();
                // MemoryStream.ToArray still returns the written bytes even after the writer has
                // closed the stream on Close.
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }

        }

        /// <summary>
        ///  Es el 90% como en el método <see cref="GenerarTickets.Venta"/>, solo que aquí se cambia la forma en que
        ///  se aplican los eventos por ejemplo si hay marca de agua o no.
        /// </summary>
        public static byte[] repMes(List<Comprobante> ListaComp, string titulo)
        {
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(612f, 790f);
            // Letter size (612 × 792 points) with 10-point side margins and a 60-point top band
            // for the header drawn by the page event.
            Document doc = new Document(PageSize.Letter, 10, 10, 60, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);

                //EVENTO
                PdfPageEventsMarcaDeAgua evento = new PdfPageEventsMarcaDeAgua();
                // This event loads a background image and draws it on every page as each page
                // ends, then writes its header.
                writer.PageEvent = evento;

                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;



                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                doc.Open();

                //ENCABEZADO DE LA TABLA
                PdfPTable TableEnc = null;

                // Ten equal columns of 48 points each, since the widths are all 0.10 against a
                // locked 480-point table.
                table = new PdfPTable(10);
                table.SetWidths(new float[] { .10f, .10f, .10f, .10f, .10f, .10f, .10f, .10f, .10f, .10f, });
                // 480 points is narrower than the 592 points between the margins, and the left
                // alignment below puts the leftover space on the right.
                table.TotalWidth = 480;
                table.LockedWidth = true;
                table.SpacingBefore = 4f;
                table.HorizontalAlignment = 0;
                //CONTENIDO DE LA TABLA
                string linea = "======================================\n";

                //TITULO DE REPORTE
                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 30, 0, 10);
                // The title spans all ten columns; the 30-point blank line before it and the
                // 9-point blank line after it space it away from the header band.
                Detalle(ref table, Color, titulo, PdfPCell.ALIGN_CENTER, 9, 0, 10);
                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 10);

                // Running sum of Comp.Total over every row; with an empty list no rows are written
                // and the total line prints 0.
                decimal TotalSum = 0;//AQUI SE ACUMULA EL TOTAL
                // Each invoice becomes exactly one 10-cell row: date, total, issuer RFC, issuer
                // name, receiver RFC, receiver name, series, folio, the fixed word "Estado" and
                // the total again. Keep ten single-column cells per row or later rows shift.
                foreach (var Comp in ListaComp)
                {
                    Detalle(ref table, Color, Comp.Fecha.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);//FECHA

                    Detalle(ref table, Color, Comp.Total.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);//TOTAL

                    // Emisor, Receptor, Serie and Folio are dereferenced with ToString, so a null
                    // value in any of them throws and stops the report.
                    Detalle(ref table, Color, Comp.Emisor.Rfc.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);//RFC, EMISOR

                    Detalle(ref table, Color, Comp.Emisor.Nombre.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);

                    Detalle(ref table, Color, Comp.Receptor.Rfc.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);//RFC,RECEPTOR

                    Detalle(ref table, Color, Comp.Receptor.Nombre.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);//NOMBRE

                    Detalle(ref table, Color, Comp.Serie.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);

                    Detalle(ref table, Color, Comp.Folio.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);

                    Detalle(ref table, Color, "Estado", PdfPCell.ALIGN_CENTER, 9, 0, 1);

                    // The total appears twice in each row: centred in the second column and
                    // right-aligned in the last, where it lines up under the summed total.
                    Detalle(ref table, Color, Comp.Total.ToString(), PdfPCell.ALIGN_RIGHT, 9, 0, 1);
                    TotalSum += Comp.Total;//SE SUMA EL TOTAL

                }
                //TOTAL LUEGO DEL FRM PARA QUE SE VISUALICE COMO GRID
                Detalle(ref table, Color, "TOTAL", PdfPCell.ALIGN_RIGHT, 9, 1, 8);//TOTAL
                // Together with the bold "TOTAL" label spanning eight columns, this two-column
                // cell closes the final 8 + 2 = 10 row. For invoices of 100.50 and 200 it prints
                // 300.50, with decimal formatting from the current culture.
                Detalle(ref table, Color, TotalSum.ToString(), PdfPCell.ALIGN_RIGHT, 9, 1, 2);//TOTAL SUMADO

                doc.Add(table);
                // As in Venta, the document must be closed before the stream bytes are copied.
                doc.Close();
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }

        }

        /// <summary>
        /// Sirve para crear una <see cref="GenerarTickets.Etiqueta"/> la cual tiene un código de barras, usa la libreria de iTextSharp
        /// con un tamaño de página fijo para la etiqueta.
        /// </summary>
        public static byte[] Etiqueta(List<Orden> Comp)
        {
            // Label page of 252 × 79 points with only a 5-point top margin, so barcode and text
            // fill almost the whole label; extra rows flow onto more pages of the same size.
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(252f, 79);
            Document doc = new Document(iTextPageSize, 0, 0, 5, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);
                //EVENTO
                PdfPageEvents evento = new PdfPageEvents
                {
                    cfdi33 = Comp

                };
                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;


                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                doc.Open();

                //CONTENIDO DE LA TABLA

                table = new PdfPTable(5);
                // Relative widths that add up to 1.0 across five columns; against the locked
                // 248-point width they are about 24.8, 49.6, 62, 62 and 49.6 points.
                table.SetWidths(new float[] { .10f, .20f, .25f, .25f, .20f });
                // 248 points fits the 252-point page with no side margins.
                table.TotalWidth = 248;
                table.LockedWidth = true;
                table.HorizontalAlignment = 0;

                QREncoder encoder = new QREncoder();


                // Each order adds one barcode cell and three text rows to the same table, so
                // several orders produce a sequence of labels across pages.
                foreach (var Comprobante in Comp)
                {
                    //Generamos codigo de barras
                    BarcodeLib.Barcode code39 = new BarcodeLib.Barcode();
                    // IncludeLabel prints the encoded text under the bars.
                    code39.IncludeLabel = true;
                    // Renders a CODE128 barcode of a fixed value, the same for every order, as
                    // black bars on white in an image 220 by 30 pixels.
                    code39.Encode(TYPE.CODE128, "948512356741", System.Drawing.Color.Black, System.Drawing.Color.White, 220, 30);
                    // to draw on pdf
                    System.IO.MemoryStream imgstream = new MemoryStream();
                    // The barcode is written into a separate stream as PNG so iTextSharp can load
                    // it as an image.
                    code39.SaveImage(imgstream, SaveTypes.PNG);
                    // Rewinding is required: after SaveImage the position is at the end, and
                    // GetInstance would read nothing from there.
                    imgstream.Position = 0;
                    iTextSharp.text.Image pdfImage = iTextSharp.text.Image.GetInstance(imgstream);

                    // The barcode image is added at 85 percent of its size, centred, in the
                    // borderless image cell from ImageToCell.
                    PdfPCell celdaCodigo = ImageToCell(85f, Element.ALIGN_CENTER, pdfImage);
                    celdaCodigo.Colspan = 5;
                    table.AddCell(celdaCodigo);


                    Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                    // The leading newline adds a blank line inside the cell above "ORIGEN"; origin
                    // and destination are literal text, and the destination row is bold (Tipo 1).
                    Detalle(ref table, Color, "\nORIGEN: " + "CEDIS", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    Detalle(ref table, Color, "DESTINO: " + "Suc.Independencia", PdfPCell.ALIGN_LEFT, 9, 1, 5);
                }
                doc.Add(table);

                // Closing writes the PDF trailer before the bytes are read from ms.
                doc.Close();
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }
        }

        /// <summary>
        /// Crear recibo de nómina
        /// </summary>
        public static byte[] Nomina(Persona datosEmpleado)
        {
            // Same 225 × 2000 narrow strip and margins as the sales ticket, so the receipt prints
            // on the same roll width.
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(225f, 2000f);
            Document doc = new Document(iTextPageSize, 10, 0, 60, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);

                //EVENTO
                PdfPageEvents evento = new PdfPageEvents();
                // An event with no orders and no logo, so each page's header is only the blank
                // spacer and an empty cell.
                writer.PageEvent = evento;

                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;
                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                doc.Open();


                //ENCABEZADO DE LA TABLA
                PdfPTable TableEnc = null;
                table = new PdfPTable(5);
                // Same five column widths as Venta; the receipt uses spans of 2 + 3 and 1 + 3 + 1
                // over them rather than the item layout.
                table.SetWidths(new float[] { .145f, .285f, .285f, .020f, .265f });
                table.TotalWidth = 205;
                table.LockedWidth = true;
                table.SpacingBefore = 4f;
                table.HorizontalAlignment = 0;

                string linea = "======================================\n";
                //TABLA DE ENCABEZADO DE LA VENTA
                Detalle(ref table, Color, "Recibo de Nomina", Element.ALIGN_RIGHT, 13, 1, 5);
                Detalle(ref table, Color, DateTime.Now.ToString("f"), Element.ALIGN_RIGHT, 9, 0, 5);
                Detalle(ref table, Color, "\n", Element.ALIGN_CENTER, 9, 0, 5);

                Detalle(ref table, Color, "BrimeZo SA de CV", Element.ALIGN_CENTER, 9, 1, 5);
                // A 3 + 2 row: the label takes the first three columns and its value the last two.
                Detalle(ref table, Color, "RegistroPatronal", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "XAXX010101000", PdfPCell.ALIGN_RIGHT, 9, 0, 2);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_CENTER, 9, 0, 5);
                Detalle(ref table, Color, "Periodo | 00/00/00 - 00/00/00", PdfPCell.ALIGN_CENTER, 9, 0, 5);

                // Each data field is a bold label spanning two columns plus a value spanning
                // three, completing one 5-column row. Only the NOMBRE value below comes from
                // datosEmpleado; every other value is literal text written the same way on every
                // receipt.
                Detalle(ref table, Color, "NUM. PS: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "653565", PdfPCell.ALIGN_LEFT, 9, 1, 3);

                Detalle(ref table, Color, "NUM. LEGACY: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "---", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "NOMBRE: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                // datosEmpleado.Nombre is passed straight to the Phrase; a null datosEmpleado
                // throws before this row is added.
                Detalle(ref table, Color, datosEmpleado.Nombre, PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "RFC: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "XAXX", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "IMSS: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "021563452987", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "CURP: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "XAXX01", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "FECHA ALTA: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "12/12/12", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "CATEGORIA: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "1900", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "PLANTA: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "NUEVOLAR04", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "C.C.: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "03113", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "DEPARTAMENTO: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "0310", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "SUPERVISOR: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "332736", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "TIPO DE PAGO: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "DEPOSITO", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "NO. CITA.: ", PdfPCell.ALIGN_LEFT, 9, 1, 2);
                Detalle(ref table, Color, "973641519874541-452", PdfPCell.ALIGN_LEFT, 9, 0, 3);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 1, 5);

                // Column heading row for the earnings list: code (1 column), concept (3) and
                // amount (1).
                Detalle(ref table, Color, "#", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "PERCEPCIONES", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "MONTO", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                // Each earnings line uses the same 1 + 3 + 1 spans as the heading, with the amount
                // right-aligned.
                Detalle(ref table, Color, "1", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "SUELDO O", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "47,542.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "2", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "HORAS EXTRA", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "4", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "AGUINALDO", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "11", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "COMEDOR", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "15", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "VALES", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "20", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "SEPTIMO DIA", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "21", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "DONATIVO", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "30", PdfPCell.ALIGN_LEFT, 9, 0, 1);
                Detalle(ref table, Color, "AHORRO", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                Detalle(ref table, Color, "42.10", PdfPCell.ALIGN_RIGHT, 9, 0, 1);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                // SUBTOTAL and NETO are literal strings in a 3 + 2 row; this method does not add
                // up the amounts above, so changing an earnings line means editing these strings
                // too.
                Detalle(ref table, Color, "SUBTOTAL", PdfPCell.ALIGN_RIGHT, 9, 0, 3);
                Detalle(ref table, Color, "60,242.10", PdfPCell.ALIGN_RIGHT, 9, 0, 2);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                Detalle(ref table, Color, "NETO", PdfPCell.ALIGN_RIGHT, 9, 0, 3);
                Detalle(ref table, Color, "50,242.10", PdfPCell.ALIGN_RIGHT, 9, 0, 2);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                // The underscore line and the "FIRMA EMPLEADO" label below it form the signature
                // area at the end of the receipt.
                Detalle(ref table, Color, "___________________", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                Detalle(ref table, Color, "FIRMA EMPLEADO", PdfPCell.ALIGN_LEFT, 9, 0, 3);
                // The empty two-column cell completes the 3 + 2 row so the signature label row is
                // closed.
                Detalle(ref table, Color, "", PdfPCell.ALIGN_RIGHT, 9, 0, 2);


                doc.Add(table);



                // Closing writes the PDF trailer before the bytes are read from ms.
                doc.Close();
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }

        }

        /// <summary>
        /// Pdf de Cliente Devolución
        /// </summary>
        public static byte[] TicketDevolucion(CupondeDevolucion info)
        {
            // The coupon uses the same narrow strip and margins, but no page event is attached, so
            // the 60-point top band stays blank.
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(225f, 2000f);
            Document doc = new Document(iTextPageSize, 10, 0, 60, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);
                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;



                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                doc.Open();
                //ENCABEZADO DE LA TABLA
                PdfPTable TableEnc = null;
                table = new PdfPTable(5);
                // Five columns kept for consistency with the other tickets, though every row here
                // spans all five.
                table.SetWidths(new float[] { .145f, .285f, .285f, .020f, .265f });
                table.TotalWidth = 205;
                table.LockedWidth = true;
                table.SpacingBefore = 4f;
                table.HorizontalAlignment = 0;

                string linea = "======================================\n";
     
                // Blank full-width rows alternate with centred full-width text lines to space out
                // the coupon fields.
                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                // FolioCupon is formatted with ToString, so its value type decides how the folio
                // looks.
                Detalle(ref table, Color, "Cupon: " + info.FolioCupon.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 5);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                // info.Orden is dereferenced, so a coupon without an order throws
                // NullReferenceException.
                Detalle(ref table, Color, "Orden: #" + info.Orden.FolioOrden.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 5);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                // With string concatenation a null Nombre prints as an empty name, but a null
                // info.Cliente throws.
                Detalle(ref table, Color, "Cliente: " + info.Cliente.Nombre, PdfPCell.ALIGN_CENTER, 9, 0, 5);

                Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                // The amount is written with the current culture's default number format; no
                // currency formatting or rounding is applied.
                Detalle(ref table, Color, "Importe: $" + info.ImportedeDevolucion.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 5);
                
                doc.Add(table);
                // Closing writes the PDF trailer before the bytes are read from ms.
                doc.Close();
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }

        }
        /// <summary>
        /// Método para crear pdf de la transacción.
        /// </summary>
        public static byte[] Transaccion(List<Orden> Comp, TicketVenta EncAtPie)
        {
            // Transfer slip on the same 225 × 2000 strip with the 60-point header band.
            iTextSharp.text.Rectangle iTextPageSize = new iTextSharp.text.Rectangle(225f, 2000f);
            Document doc = new Document(iTextPageSize, 10, 0, 60, 0);
            Font Fuente = FontFactory.GetFont("Arial", 8, Font.NORMAL, BaseColor.Black);
            using (MemoryStream ms = new MemoryStream())
            {
                PdfWriter writer = PdfWriter.GetInstance(doc, ms);

                //EVENTO
                PdfPageEvents evento = new PdfPageEvents
                {
                    cfdi33 = Comp

                };
                // Same event setup as Venta: the orders go in cfdi33 and no logo is set.
                writer.PageEvent = evento;

                Phrase frase = null;
                PdfPTable table = null;
                PdfPCell cell = null;
                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorFonAzulEnc = new BaseColor(255, 255, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;
                doc.Open();
                //ENCABEZADO DE LA TABLA
                PdfPTable TableEnc = null;
                table = new PdfPTable(5);
                table.SetWidths(new float[] { .145f, .285f, .285f, .020f, .265f });
                table.TotalWidth = 205;
                table.LockedWidth = true;
                table.SpacingBefore = 4f;
                table.HorizontalAlignment = 0;
                //CONTENIDO DE LA TABLA

                string linea = "======================================\n";
                // For each order the slip shows the generation time, a barcode of its quotation
                // folio, the attendant, origin and destination, and the list of products between
                // separator lines. All orders share one table.
                foreach (var Comprobante in Comp)
                {
                    //TABLA DE ENCABEZADO DE LA VENTA
                    Detalle(ref table, Color, DateTime.Now.ToString("f"), PdfPCell.ALIGN_CENTER, 9, 0, 5);
                    Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);

                    // A new barcode object is created for each order, so each image encodes only
                    // that order's folio.
                    BarcodeLib.Barcode codigoBarras = new BarcodeLib.Barcode();
                    codigoBarras.IncludeLabel = true;
                    // Encodes FolioCotizacion as text in CODE128 into a 220 × 30 pixel image with
                    // the text printed under the bars; a folio of 1045 is encoded as the
                    // characters "1045".
                    codigoBarras.Encode(TYPE.CODE128, Comprobante.FolioCotizacion.ToString(), System.Drawing.Color.Black, System.Drawing.Color.White, 220, 30);
                    System.IO.MemoryStream imgStream = new MemoryStream();
                    codigoBarras.SaveImage(imgStream, SaveTypes.PNG);
                    // Rewind before loading; otherwise GetInstance starts reading at the end of
                    // the PNG data.
                    imgStream.Position = 0L;
                    iTextSharp.text.Image pdfImage = iTextSharp.text.Image.GetInstance(imgStream);

                    // The barcode is added centred at 85 percent size, like the label barcode in
                    // Etiqueta.
                    PdfPCell celdaCodigo = ImageToCell(85f, Element.ALIGN_CENTER, pdfImage);
                    celdaCodigo.Colspan = 5;
                    table.AddCell(celdaCodigo);

                    Detalle(ref table, Color, "\n\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    // The leading "\n" in these values adds a blank line inside each cell before
                    // the text.
                    Detalle(ref table, Color, "\nEncargado: " + EncAtPie.Atendio, PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    Detalle(ref table, Color, "\nORIGEN: " + "ORIGEN", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    // Cliente.Nombre.ToString throws when the order has no client or no name,
                    // which stops the whole slip.
                    Detalle(ref table, Color, "DESTINO: " + Comprobante.Cliente.Nombre.ToString(), PdfPCell.ALIGN_LEFT, 9, 0, 5);


                    Detalle(ref table, Color, linea, PdfPCell.ALIGN_CENTER, 9, 0, 5);

                    Detalle(ref table, Color, "Productos", PdfPCell.ALIGN_CENTER, 9, 0, 5);

                    Detalle(ref table, Color, "\n", PdfPCell.ALIGN_LEFT, 9, 0, 5);
                    //TABLA DENTRO DE LA TABLA VENTA
                    foreach (ArticuloCarrito Renglon in Comprobante.Carrito.Articulos)
                    {
                        // Each product takes one row: quantity in the first column and the name
                        // across the remaining four (1 + 4 = 5); no prices are shown.
                        Detalle(ref table, Color, Renglon.Cantidad.ToString(), PdfPCell.ALIGN_CENTER, 9, 0, 1);

                        Detalle(ref table, Color, Renglon.Producto.Nombre, PdfPCell.ALIGN_LEFT, 9, 0, 4);

                    }


                    // The closing separator ends each order's block so consecutive orders are
                    // visually apart.
                    Detalle(ref table, Color, linea, PdfPCell.ALIGN_CENTER, 9, 0, 5);



                }

                doc.Add(table);
                // Closing writes the PDF trailer before the bytes are read from ms.
                doc.Close();
                byte[] result = ms.ToArray();
                ms.Close();
                return result;
            }

        }

        /// <summary>
        /// Clase interna que sirve para crear los eventos de el pdf por ejemplo si el documento tiene marca de agua o no.
        /// </summary>     
        public class PdfPageEvents : iTextSharp.text.pdf.PdfPageEventHelper
        {
            /// <summary>
            /// Image bytes for the header logo; when it is null or empty, OnEndPage adds an empty
            /// text cell in the logo's place so the header row is still complete.
            /// </summary>
            public byte[] LogoBytes { get; set; }
            /// <summary>
            /// Same as the outer static Detalle except that the border is not set to 0, so the
            /// cells keep PhraseCell's white borders.
            /// </summary>
            public void Detalle(ref PdfPTable table, BaseColor FontColor, string Value, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Value, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }
            /// <summary>
            /// Al terminar cada página escribe el encabezado con el logo, si lo hay, en la parte superior del documento.
            /// </summary>
            public override void OnEndPage(PdfWriter writer, Document document)
            {
                // Encabezado starts as a one-column table but is replaced by the two-column table
                // before anything is added to it.
                PdfPTable Encabezado = new PdfPTable(1);
                Phrase frase = null;
                PdfPCell cell = null;

                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;

                string d = "";

                // Passed to LogoCell, px = 180 makes the logo 0.68 × 180 = 122.4 points wide.
                int px = 180;
                PdfPTable table = new PdfPTable(2);
                table.DefaultCell.Border = 0;
                // On a 225-point ticket with margins 10 and 0 this gives 215 points, split into
                // about 32.25 and 182.75 by the widths below.
                table.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                table.LockedWidth = true;
                Encabezado = table;
                float[] widths = new float[] { .15F, 0.85F };
                Encabezado.SetWidths(widths);



                // The blank 15-point cell spans both columns, forming a full first row above the
                // logo.
                Detalle(ref Encabezado, Color, "\n", PdfPCell.ALIGN_RIGHT, 15, 0, 2);
                // The logo and the nested table below fill the two columns of the second row; a
                // null or empty array takes the else branch.
                if (LogoBytes != null && LogoBytes.Length > 0)
                    Encabezado.AddCell(LogoCell(LogoBytes, px));
                else
                    Encabezado.AddCell(PhraseCell(new Phrase(string.Empty), PdfPCell.ALIGN_CENTER));

                PdfPTable tabla = new PdfPTable(4);
                tabla.DefaultCell.Border = 0;
                // The nested table is 80% of the header width, for example 0.80 × 215 = 172 points
                // on a ticket.
                tabla.TotalWidth = Encabezado.TotalWidth * 0.80f;
                tabla.LockedWidth = true;
                PdfPTable table1 = tabla;
                table1.SetWidths(new float[] { .25F, .25F, .25F, .25F });

                frase = new Phrase();
                cell = PhraseCell(frase, 8);
                cell.VerticalAlignment = PdfPCell.ALIGN_TOP;
                // With Colspan 4 each added cell fills a whole row of the four-column nested
                // table, so these two calls make two blank rows.
                cell.Colspan = 4;
                table1.AddCell(cell);
                table1.AddCell(cell);
                // The nested table is added as a single cell, which completes the header's second
                // row next to the logo.
                Encabezado.AddCell(table1);
                // Rows 0 to -1 (all rows) are written straight onto the page content at the left
                // margin, with the top edge at the page height. This bypasses the document flow,
                // so the header takes no space from the body.
                Encabezado.WriteSelectedRows(0, -1, document.LeftMargin, document.PageSize.Height, writer.DirectContent);

            }

            /// <summary>
            /// Private copy of the outer PhraseCell with the same alignment, border and padding,
            /// used by this event's Detalle and TitDetalle.
            /// </summary>
            private PdfPCell PhraseCell(Phrase phrase, int align)
            {
                return new PdfPCell(phrase)
                {
                    BorderColor = iTextSharp.text.BaseColor.White,
                    VerticalAlignment = PdfPCell.ALIGN_TOP,
                    HorizontalAlignment = align,
                    PaddingBottom = 2f,
                    PaddingTop = 0f
                };
            }

            /// <summary>
            /// Same heading-cell logic as the outer TitDetalle: background fill, border sides in
            /// the fill colour and a 0.4-point bottom rule in LineColor.
            /// </summary>
            public void TitDetalle(ref PdfPTable table, BaseColor FontColor, BaseColor BackColor, BaseColor LineColor, string Title, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Title, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                cell.BorderColorBottom = LineColor;
                cell.BorderColorLeft = BackColor;
                cell.BorderColorRight = BackColor;
                cell.BorderColorTop = BackColor;
                cell.BorderWidthBottom = .4f;
                cell.BackgroundColor = BackColor;
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi33 = null;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi32 = null;
            /// <summary>
            /// Holds the orders passed in by Venta and Transaccion through the object initializer;
            /// the getter and setter simply read and write _cfdi33.
            /// </summary>
            public List<Orden> cfdi33
            {
                get { return _cfdi33; }
                set { _cfdi33 = value; }
            }

        }
        /// <summary>
        /// Clase interna que sirve para crear los eventos de el pdf por ejemplo si el documento tiene marca de agua o no.
        /// </summary>
        public class PdfPageEventsMarcaDeAgua : iTextSharp.text.pdf.PdfPageEventHelper
        {
            /// <summary>
            /// Same as PdfPageEvents.Detalle: cells keep PhraseCell's white borders because Border
            /// is not cleared.
            /// </summary>
            public void Detalle(ref PdfPTable table, BaseColor FontColor, string Value, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Value, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }

            /// <summary>
            /// Al terminar cada página agrega la imagen de marca de agua y escribe el encabezado en la parte superior.
            /// </summary>
            public override void OnEndPage(PdfWriter writer, Document document)
            {
                PdfPTable Encabezado = new PdfPTable(1);
                Phrase frase = null;
                PdfPCell cell = null;

                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;

                string d = "";

                int px = 180;
                PdfPTable table = new PdfPTable(2);
                table.DefaultCell.Border = 0;
                table.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                table.LockedWidth = true;
                Encabezado = table;
                float[] widths = new float[] { .15F, 0.85F };
                Encabezado.SetWidths(widths);

                Detalle(ref Encabezado, Color, "\n", PdfPCell.ALIGN_RIGHT, 15, 0, 2);

                PdfPTable table1 = new PdfPTable(4);
                table1.DefaultCell.Border = 0;
                table1.TotalWidth = Encabezado.TotalWidth * 0.80f;
                table1.LockedWidth = true;
                table1.SetWidths(new float[] { .25F, .25F, .25F, .25F });

                // The returned stream is passed directly to Image.GetInstance, which reads the
                // whole image from it.
                var archivo = ArchivosRepositorio.ObtenerMemoryStream(new Guid("24c5da3a-4edc-4c73-ac93-48f0e012db5f"));
                iTextSharp.text.Image imagen = iTextSharp.text.Image.GetInstance(archivo);
                // Sizing starts from Letter dimensions, 612 × 792 points, whatever the document's
                // actual page size.
                float height = PageSize.Letter.Height;
                float width = PageSize.Letter.Width;

                // An image wider than 612 keeps width 612 and height = image height × 612 / image
                // width, so a 1224 × 1584 image becomes 612 × 792.
                if (imagen.Width > width)
                {
                    height = Convert.ToInt32((imagen.Height * width) / imagen.Width);
                }
                else
                {
                    // Otherwise height stays 792 and width = image width × 612 / image height; a
                    // 500 × 700 image gives 437.14, which Convert.ToInt32 rounds to 437.
                    width = Convert.ToInt32((imagen.Width * width) / imagen.Height);
                }
                imagen.ScaleAbsolute(width, height);
                // PDF coordinates start at the bottom-left, so (0, 0) anchors the image at the
                // page's lower-left corner regardless of margins.
                imagen.SetAbsolutePosition(0, 0);
                document.Add(imagen);

                frase = new Phrase();
                cell = PhraseCell(frase, 8);
                cell.VerticalAlignment = PdfPCell.ALIGN_TOP;
                cell.Colspan = 4;
                // Because LockedWidth is set, this overrides the margin-based width, and the
                // header is written 480 points wide to match the repMes table.
                Encabezado.TotalWidth = 480;
                table1.AddCell(cell);
                table1.AddCell(cell);
                Encabezado.AddCell(table1);
                // All header rows are written at the left margin with the top edge at the page
                // height, outside the normal document flow.
                Encabezado.WriteSelectedRows(0, -1, document.LeftMargin, document.PageSize.Height, writer.DirectContent);

            }

            /// <summary>
            /// Private copy of the outer PhraseCell, used by this event's Detalle and TitDetalle.
            /// </summary>
            private PdfPCell PhraseCell(Phrase phrase, int align)
            {
                return new PdfPCell(phrase)
                {
                    BorderColor = iTextSharp.text.BaseColor.White,
                    VerticalAlignment = PdfPCell.ALIGN_TOP,
                    HorizontalAlignment = align,
                    PaddingBottom = 2f,
                    PaddingTop = 0f
                };
            }

            /// <summary>
            /// Same heading-cell logic as the outer TitDetalle.
            /// </summary>
            public void TitDetalle(ref PdfPTable table, BaseColor FontColor, BaseColor BackColor, BaseColor LineColor, string Title, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Title, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                cell.BorderColorBottom = LineColor;
                cell.BorderColorLeft = BackColor;
                cell.BorderColorRight = BackColor;
                cell.BorderColorTop = BackColor;
                cell.BorderWidthBottom = .4f;
                cell.BackgroundColor = BackColor;
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi33 = null;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi32 = null;
            /// <summary>
            /// Plain property over _cfdi33; OnEndPage in this class does not read it.
            /// </summary>
            public List<Orden> cfdi33
            {
                get { return _cfdi33; }
                set { _cfdi33 = value; }
            }

        }

        /// <summary>
        /// Clase interna que sirve para crear los eventos de el pdf por ejemplo si el documento tiene marca de agua o no.
        /// </summary>
        public class PdfPageEventsSinMarcaDeAgua : iTextSharp.text.pdf.PdfPageEventHelper
        {
            /// <summary>
            /// Same as the other event Detalle copies; Border is left as PhraseCell set it.
            /// </summary>
            public void Detalle(ref PdfPTable table, BaseColor FontColor, string Value, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Value, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }

            /// <summary>
            /// Al terminar cada página escribe el número de página en la parte superior, sin marca de agua.
            /// </summary>
            public override void OnEndPage(PdfWriter writer, Document document)
            {
                PdfPTable Encabezado = new PdfPTable(1);
                Phrase frase = null;
                PdfPCell cell = null;

                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;

                string d = "";

                int px = 180;
                PdfPTable table = new PdfPTable(2);
                table.DefaultCell.Border = 0;
                table.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                table.LockedWidth = true;
                Encabezado = table;
                float[] widths = new float[] { .15F, 0.85F };
                Encabezado.SetWidths(widths);

                // document.PageNumber is the page currently being finished, so the first page
                // prints "Pag: 1".
                Detalle(ref Encabezado, Color, "Pag: " + document.PageNumber, PdfPCell.ALIGN_LEFT, 8, 1, 2);

                PdfPTable table1 = new PdfPTable(4);
                table1.DefaultCell.Border = 0;
                table1.TotalWidth = Encabezado.TotalWidth * 0.80f;
                table1.LockedWidth = true;
                table1.SetWidths(new float[] { .25F, .25F, .25F, .25F });

                frase = new Phrase();
                cell = PhraseCell(frase, 8);
                cell.VerticalAlignment = PdfPCell.ALIGN_TOP;
                cell.Colspan = 4;
                // With LockedWidth set, the header is written 480 points wide instead of the
                // margin-based width computed above.
                Encabezado.TotalWidth = 480;
                table1.AddCell(cell);
                table1.AddCell(cell);
                Encabezado.AddCell(table1);
                // The header is written directly at the top of the page at the left margin, taking
                // no space from the body.
                Encabezado.WriteSelectedRows(0, -1, document.LeftMargin, document.PageSize.Height, writer.DirectContent);

            }

            /// <summary>
            /// Private copy of the outer PhraseCell, used by this event's Detalle and TitDetalle.
            /// </summary>
            private PdfPCell PhraseCell(Phrase phrase, int align)
            {
                return new PdfPCell(phrase)
                {
                    BorderColor = iTextSharp.text.BaseColor.White,
                    VerticalAlignment = PdfPCell.ALIGN_TOP,
                    HorizontalAlignment = align,
                    PaddingBottom = 2f,
                    PaddingTop = 0f
                };
            }

            /// <summary>
            /// Same heading-cell logic as the outer TitDetalle.
            /// </summary>
            public void TitDetalle(ref PdfPTable table, BaseColor FontColor, BaseColor BackColor, BaseColor LineColor, string Title, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Title, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                cell.BorderColorBottom = LineColor;
                cell.BorderColorLeft = BackColor;
                cell.BorderColorRight = BackColor;
                cell.BorderColorTop = BackColor;
                cell.BorderWidthBottom = .4f;
                cell.BackgroundColor = BackColor;
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi33 = null;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi32 = null;
            /// <summary>
            /// Plain property over _cfdi33; nothing in OnEndPage here reads it.
            /// </summary>
            public List<Orden> cfdi33
            {
                get { return _cfdi33; }
                set { _cfdi33 = value; }
            }

        }

        /// <summary>
        /// Clase interna que sirve para crear los eventos de el pdf por ejemplo si el documento tiene marca de agua o no.
        /// </summary>
        public class PdfPageEventsCartaRecepcion : iTextSharp.text.pdf.PdfPageEventHelper
        {
            /// <summary>
            /// Same as the other event Detalle copies; Border is left as PhraseCell set it.
            /// </summary>
            public void Detalle(ref PdfPTable table, BaseColor FontColor, string Value, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Value, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }

            /// <summary>
            /// Al terminar cada página agrega la imagen de fondo de la carta de recepción y escribe el encabezado.
            /// </summary>
            public override void OnEndPage(PdfWriter writer, Document document)
            {
                PdfPTable Encabezado = new PdfPTable(1);
                Phrase frase = null;
                PdfPCell cell = null;

                BaseColor ColorAzulBrimezo = new BaseColor(21, 123, 255);
                BaseColor ColorGrisLineaTabla = new BaseColor(169, 169, 169);
                BaseColor ColorGrisTablaF = new BaseColor(220, 220, 220);
                BaseColor Color = BaseColor.Black;

                string d = "";

                int px = 180;
                PdfPTable table = new PdfPTable(2);
                table.DefaultCell.Border = 0;
                table.TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin;
                table.LockedWidth = true;
                Encabezado = table;
                float[] widths = new float[] { .15F, 0.85F };
                Encabezado.SetWidths(widths);

                Detalle(ref Encabezado, Color, "\n", PdfPCell.ALIGN_RIGHT, 15, 0, 2);
                PdfPTable tabla = new PdfPTable(4);
                tabla.DefaultCell.Border = 0;
                tabla.TotalWidth = Encabezado.TotalWidth * 0.80f;
                tabla.LockedWidth = true;
                PdfPTable table1 = tabla;
                table1.SetWidths(new float[] { .25F, .25F, .25F, .25F });

                // The image is fetched through ArchivosRepositorio with its own fixed Guid each
                // time a page ends.
                var archivo = ArchivosRepositorio.ObtenerMemoryStream(new Guid("7ebee2e9-3ee6-48b2-ba5f-d3013bc35756"));
                iTextSharp.text.Image imagen = iTextSharp.text.Image.GetInstance(archivo);
                float height = PageSize.Letter.Height;
                float width = PageSize.Letter.Width;

                // The same Letter-based sizing as the watermark event: wider than 612 keeps width
                // 612 and scales height by 612 / image width; otherwise height stays 792 and width
                // = image width × 612 / image height.
                if (imagen.Width > width)
                {
                    height = Convert.ToInt32((imagen.Height * width) / imagen.Width);
                }
                else
                {
                    width = Convert.ToInt32((imagen.Width * width) / imagen.Height);
                }
                imagen.ScaleAbsolute(width, height);
                imagen.SetAbsolutePosition(0, 0);
                // The image is placed at the absolute position set above, anchored at the
                // lower-left corner of the page.
                document.Add(imagen);

                frase = new Phrase();
                cell = PhraseCell(frase, 8);
                cell.VerticalAlignment = PdfPCell.ALIGN_TOP;
                cell.Colspan = 4;
                // With LockedWidth set, the header is written 480 points wide.
                Encabezado.TotalWidth = 480;
                table1.AddCell(cell);
                table1.AddCell(cell);
                Encabezado.AddCell(table1);
                // All header rows are written straight onto the page content at the top edge and
                // left margin.
                Encabezado.WriteSelectedRows(0, -1, document.LeftMargin, document.PageSize.Height, writer.DirectContent);

            }

            /// <summary>
            /// Private copy of the outer PhraseCell, used by this event's Detalle and TitDetalle.
            /// </summary>
            private PdfPCell PhraseCell(Phrase phrase, int align)
            {
                return new PdfPCell(phrase)
                {
                    BorderColor = iTextSharp.text.BaseColor.White,
                    VerticalAlignment = PdfPCell.ALIGN_TOP,
                    HorizontalAlignment = align,
                    PaddingBottom = 2f,
                    PaddingTop = 0f
                };
            }

            /// <summary>
            /// Same heading-cell logic as the outer TitDetalle.
            /// </summary>
            public void TitDetalle(ref PdfPTable table, BaseColor FontColor, BaseColor BackColor, BaseColor LineColor, string Title, int Align, float Size = 8.0F, int Tipo = 0, int ColSpan = 1, int VerticalAlignment = Element.ALIGN_TOP)
            {
                var cell = PhraseCell(new Phrase(Title, FontFactory.GetFont("Arial", Size, Tipo, FontColor)), Align);
                cell.BorderColorBottom = LineColor;
                cell.BorderColorLeft = BackColor;
                cell.BorderColorRight = BackColor;
                cell.BorderColorTop = BackColor;
                cell.BorderWidthBottom = .4f;
                cell.BackgroundColor = BackColor;
                if (ColSpan > 1)
                {
                    cell.Colspan = ColSpan;
                }
                cell.VerticalAlignment = VerticalAlignment;
                table.AddCell(cell);
            }
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi33 = null;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private List<Orden> _cfdi32 = null;
            /// <summary>
            /// Plain property over _cfdi33, matching the other event classes so callers can set
            /// orders the same way.
            /// </summary>
            public List<Orden> cfdi33
            {
                get { return _cfdi33; }
                set { _cfdi33 = value; }
            }

        }

    }



}
