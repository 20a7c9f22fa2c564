/*
 * Renders an order as an A4 PDF quote and returns its bytes. Report does the whole job in one
 * call. It looks up a client row through the database context and, when an asset store is present,
 * fetches the logo stored for the order's InquilinoId. It then adds three tables in order: a
 * four-column header beside the logo, a two-column title and client block, and a five-column item
 * table closed by totals and a notice. The LogoCell overloads and ImageCell load an image and hand
 * it to ImageToCell, which scales it and wraps it in a borderless cell. A FooterPDF page event is
 * attached to the writer.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Assets;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Brimezo.Server.Reportes
{
    public class PDF_Cotizacion: FooterPDF
    {

            /// <summary>
            /// Used only to find the client row whose ClienteId matches the order's ClienteId.
            /// </summary>
            private readonly ApplicationDbContext context;
        /// <summary>
        /// Optional; when null, no logo lookup happens and the header gets an empty fourth cell
        /// instead.
        /// </summary>
        private readonly IInquilinoAssetStore? assetStore;

            /// <summary>
            /// Writer, document and font are assigned at the start of Report and are only
            /// meaningful during that call.
            /// </summary>
            private PdfWriter _opdfWriter;
            private Document _document;
            private PdfPCell _pdfCell;
            /// <summary>
            /// Destination of the PDF writer; its contents are returned as the result of Report.
            /// </summary>
            private MemoryStream _memoryStream = new MemoryStream();
            private Orden _cotizacion = new Orden();
            private Font _fontstyle;
            private int _maxColum = 8;
            private PdfPTable _pdfTable = new PdfPTable(8);

        public PDF_Cotizacion(ApplicationDbContext context, IInquilinoAssetStore? assetStore = null)
        {
            this.context = context;
            this.assetStore = assetStore;
        }

        /// <summary>
        /// Builds the PDF from the order's own fields and navigation properties (Cliente with
        /// Direccion and Contacto, Carrito with Articulos) plus the client row fetched from the
        /// context. The whole document is written and closed before the bytes are returned.
        /// </summary>
        public byte[] Report(Orden cotizacion)
            {
                _cotizacion = cotizacion;
                // A4 page with margins of 10 left, 10 right, 20 top and 30 bottom points.
                _document = new Document(PageSize.A4, 10, 10, 20, 30);
                _pdfTable.WidthPercentage = 100;
                _pdfTable.HorizontalAlignment = Element.ALIGN_LEFT;
                _fontstyle = FontFactory.GetFont("Tahoma", 8f, Font.BOLD);
                _opdfWriter = PdfWriter.GetInstance(_document, _memoryStream);
                // The page event must be registered before Open so that every page, including the
                // first, receives it.
                _opdfWriter.PageEvent = new FooterPDF();
                _document.AddTitle("Cotización");
                _document.AddAuthor("autor_reportes");
                _document.Open();

                // All visible text uses the built-in Courier font with CP1252 encoding and no
                // embedding, at the sizes set below.
                BaseFont courier = BaseFont.CreateFont(BaseFont.COURIER, BaseFont.CP1252, false);
                Font fontHeader = new Font(courier, 8, Font.BOLD, BaseColor.Black);
                Font fonContent = new Font(courier, 8, Font.NORMAL, BaseColor.Black);
                Font fonContent2 = new Font(courier, 10, Font.NORMAL, BaseColor.Black);
                // FirstOrDefault takes the first client with a matching ClienteId; its
                // Razon_social and Email fill the header.
                var database = context.Clientes.Where(x => x.ClienteId == _cotizacion.ClienteId).FirstOrDefault();
                // The header has four equal columns: label, value, an empty spacer, and the logo
                // column.
                PdfPTable tableH = new PdfPTable(new[] { 25f, 25f, 25f, 25f })
                {
                    WidthPercentage = 100,
                };

                // The same three cell objects are reused for every header row; each row replaces
                // their Phrase and then adds them again.
                var cellH = new PdfPCell(new Phrase(database.Razon_social, fontHeader));
                var cellHimg = new PdfPCell(new Phrase("", fonContent));
                var cellHimg2 = new PdfPCell(new Phrase("", fonContent));
                cellH.Border = 0;
                cellHimg.Border = 0;
                cellHimg2.Border = 0;
                tableH.AddCell(cellH);
                tableH.AddCell(cellHimg);
                tableH.AddCell(cellHimg2);
                byte[]? logoBytes = null;
                if (assetStore != null)
                {
                    // The asynchronous asset read is waited on synchronously, because Report
                    // itself returns a plain byte array.
                    logoBytes = assetStore.GetBytesAsync(
                        _cotizacion.InquilinoId,
                        TipoActivo.Logotipo).GetAwaiter().GetResult();
                }

                // A logo is drawn only when bytes were returned and are non-empty; otherwise a
                // borderless empty cell takes the fourth column.
                if (logoBytes != null && logoBytes.Length > 0)
                {
                    // The logo cell has Rowspan 4 from ImageToCell, so it covers the fourth column
                    // of all four header rows. That is why each later row adds only three cells.
                    tableH.AddCell(LogoCell(logoBytes));
                }
                else
                {
                    var logoEmptyCell = new PdfPCell(new Phrase(string.Empty)) { Border = 0, Rowspan = 4 };
                    tableH.AddCell(logoEmptyCell);
                }


                cellH.Phrase = new Phrase("Contácto:", fontHeader);
                cellHimg.Phrase = new Phrase(database.Email, fonContent);
                cellHimg2.Phrase = new Phrase("", fonContent);
                tableH.AddCell(cellH);
                tableH.AddCell(cellHimg);
                tableH.AddCell(cellHimg2);


                cellH.Phrase = new Phrase("Fecha:", fontHeader);
                // A null FechaCotizacion prints as an empty value; otherwise it is formatted as
                // day/month/year, e.g. 07/03/2025.
                cellHimg.Phrase = new Phrase($"{cotizacion.FechaCotizacion?.ToString("dd/MM/yyyy") ?? ""}", fonContent);
                cellHimg2.Phrase = new Phrase("", fonContent);
                tableH.AddCell(cellH);
                tableH.AddCell(cellHimg);
                tableH.AddCell(cellHimg2);

                cellH.Phrase = new Phrase("Vigencia:", fontHeader);
                cellHimg.Phrase = new Phrase($"{cotizacion.FechaVencimiento?.ToString("dd/MM/yyyy") ?? ""}", fonContent);
                cellHimg2.Phrase = new Phrase("", fonContent);
                tableH.AddCell(cellH);
                tableH.AddCell(cellHimg);
                tableH.AddCell(cellHimg2);

                _document.Add(tableH);
                _document.Add(new Phrase("\n\n"));

                // Second block: a 40/60 split with the quote title on the left and the client
                // details stacked on the right.
                tableH = new PdfPTable(new[] { 40f, 60f })
                {
                    WidthPercentage = 100,
                };
                Font au = new Font(courier, 25, Font.BOLD, BaseColor.Black);
                // The folio number is drawn in italic teal after the bold "Cotización", in the
                // same phrase.
                Font editor = new Font(courier, 25, Font.ITALIC, new BaseColor(1, 98, 113));
                Chunk c1 = new Chunk("Cotización", au);
                Chunk c2 = new Chunk("#" + cotizacion.FolioCotizacion.ToString(), editor);
                Phrase ph = new Phrase(c1);
                ph.Add(c2);

                // Rowspan 5 lets the title sit beside the five right-hand cells added next: name,
                // address, contact, job title and Rfc.
                var cell = new PdfPCell(ph)
                {
                    Rowspan = 5,
                    Border = 0,
                };
                var cell2 = new PdfPCell(new Phrase(cotizacion.Cliente.Nombre, fonContent))
                {
                    Border = 0,
                };
                tableH.AddCell(cell);
                tableH.AddCell(cell2);
                foreach (var item in cotizacion.Cliente.Direccion)
                {
                    // Each address field is joined as written, with no separator between Colonia
                    // and Codigo_postal.
                    string direccion = item.Calle + "#" + item.Num_ext + "," + item.Colonia + item.Codigo_postal + "," + item.Ciudad + "," + item.Estado;
                    cell2 = new PdfPCell(new Phrase(direccion.ToString(), fonContent))
                    {
                        Border = 0,
                    };
                }
                tableH.AddCell(cell2);
                foreach (var item in cotizacion.Cliente.Contacto)
                {
                    string contacto = item.Nombre + " " + item.Ap_Paterno + ",Correo:" + item.Email;
                    cell2 = new PdfPCell(new Phrase(contacto.ToString(), fonContent))
                    {
                        Border = 0,
                    };
                }
                tableH.AddCell(cell2);
                foreach (var item in cotizacion.Cliente.Contacto)
                {
                    string puesto = "Puesto:" + item.TipoDePuesto;
                    cell2 = new PdfPCell(new Phrase(puesto.ToString(), fonContent))
                    {
                        Border = 0,
                    };
                }
                tableH.AddCell(cell2);
                cell2 = new PdfPCell(new Phrase("Rfc:" + cotizacion.Cliente.Rfc, fonContent))
                {
                    Border = 0,
                };
                tableH.AddCell(cell2);


                _document.Add(tableH);
                _document.Add(new Phrase("\n\n"));

                // The item table gives 40 percent of the width to the product name and 15 percent
                // to each of the other four columns.
                tableH = new PdfPTable(new[] { 40f, 15f, 15f, 15f, 15f })
                {
                    WidthPercentage = 100,
                };
                Font custon = new Font(courier, 12, Font.BOLD, new BaseColor(1, 98, 113));
                // The five header cells share a teal font, centred text, a thick teal top edge and
                // 10-point vertical padding. They are later reused as the data-row cells.
                var producto = new PdfPCell(new Phrase("Producto", custon))
                {
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Border = 0,
                    BorderWidthTop = 5,
                    BorderColorTop = new BaseColor(1, 98, 113),
                    PaddingTop = 10f,
                    PaddingBottom = 10f,
                };

                var cantidad = new PdfPCell(new Phrase("Cantidad", custon))
                {
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Border = 0,
                    BorderWidthTop = 5,
                    BorderColorTop = new BaseColor(1, 98, 113),
                    PaddingTop = 10f,
                    PaddingBottom = 10f,
                };

                var precio = new PdfPCell(new Phrase("Precio", custon))
                {
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Border = 0,
                    BorderWidthTop = 5,
                    BorderColorTop = new BaseColor(1, 98, 113),
                    PaddingTop = 10f,
                    PaddingBottom = 10f,
                };
                var unidad = new PdfPCell(new Phrase("Unidad", custon))
                {
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Border = 0,
                    BorderWidthTop = 5,
                    BorderColorTop = new BaseColor(1, 98, 113),
                    PaddingTop = 10f,
                    PaddingBottom = 10f,
                };
                var total = new PdfPCell(new Phrase("Total", custon))
                {
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Border = 0,
                    BorderWidthTop = 5,
                    BorderColorTop = new BaseColor(1, 98, 113),
                    PaddingTop = 10f,
                    PaddingBottom = 10f,
                };
                tableH.AddCell(producto);
                tableH.AddCell(cantidad);
                tableH.AddCell(precio);
                tableH.AddCell(unidad);
                tableH.AddCell(total);

                // Clearing Border again before the header cells are reused keeps the item rows
                // free of the thick top rule.
                producto.Border = 0;
                cantidad.Border = 0;
                precio.Border = 0;
                unidad.Border = 0;
                total.Border = 0;

                producto.HorizontalAlignment = Element.ALIGN_CENTER;
                cantidad.HorizontalAlignment = Element.ALIGN_CENTER;
                precio.HorizontalAlignment = Element.ALIGN_CENTER;
                unidad.HorizontalAlignment = Element.ALIGN_CENTER;
                total.HorizontalAlignment = Element.ALIGN_CENTER;

                // Starts at 1, so the first item row is light blue and the rows then alternate:
                // rows 1, 3, 5 blue; rows 2, 4 white.
                int count = 1;

                foreach (var item in cotizacion.Carrito.Articulos)
                {
                    if (count % 2 == 0)
                    {
                        producto.BackgroundColor = BaseColor.White;
                        cantidad.BackgroundColor = BaseColor.White;
                        precio.BackgroundColor = BaseColor.White;
                        unidad.BackgroundColor = BaseColor.White;
                        total.BackgroundColor = BaseColor.White;
                    }
                    else
                    {
                        producto.BackgroundColor = new BaseColor(153, 215, 225);
                        cantidad.BackgroundColor = new BaseColor(153, 215, 225);
                        precio.BackgroundColor = new BaseColor(153, 215, 225);
                        unidad.BackgroundColor = new BaseColor(153, 215, 225);
                        total.BackgroundColor = new BaseColor(153, 215, 225);
                    }
                    // Each item replaces the phrases on the shared cells before they are added.
                    // Unidad keeps the phrase it already has.
                    producto.Phrase = new Phrase(item.Producto.Nombre, fonContent2);
                    cantidad.Phrase = new Phrase(item.Cantidad.ToString(), fonContent2);
                    // The "C" format follows the current culture's currency symbol and decimals,
                    // unlike the totals below, which use a literal "$" and plain ToString.
                    precio.Phrase = new Phrase(item.PrecioSinImpuestos.ToString("C"), fonContent2);
                    total.Phrase = new Phrase(item.Total.ToString("C"), fonContent2);
                    tableH.AddCell(producto);
                    tableH.AddCell(cantidad);
                    tableH.AddCell(precio);
                    tableH.AddCell(unidad);
                    tableH.AddCell(total);
                    count++;
                }
                Font primerFooter = new Font(courier, 12, Font.BOLD,BaseColor.White);
                Font segundoFooter = new Font(courier, 12, Font.BOLD, BaseColor.Gray);
                // The subtotal, tax and total rows each span all five columns and are
                // right-aligned; alignment value 2 is Element.ALIGN_RIGHT. They use white text on
                // the teal band.
                var Subtotal = "SubTotal:$" + cotizacion.Carrito.Subtotal.ToString();
                var celdaSubtotal = new PdfPCell(new Phrase(Subtotal.ToString(), primerFooter))
                {
                    Colspan = 5,
                    HorizontalAlignment = 2,
                    BackgroundColor = new BaseColor(1,98,113),
                    Border=0,
                };
                tableH.AddCell(celdaSubtotal);
                var Iva = "IVA:$" + cotizacion.Carrito.Impuestos.ToString();
                var celdaIva = new PdfPCell(new Phrase(Iva.ToString(), primerFooter))
                {
                    Colspan = 5,
                    HorizontalAlignment = 2,
                    BackgroundColor = new BaseColor(1,98,113),
                    Border=0,
                };
                tableH.AddCell(celdaIva);
                var total_carrito = "Total:$" + cotizacion.Carrito.Total.ToString();
                var celdaTotal_carrito = new PdfPCell(new Phrase(total_carrito.ToString(), primerFooter))
                {
                    Colspan = 5,
                    HorizontalAlignment = 2,
                    BackgroundColor = new BaseColor(1, 98, 113),
                    Border=0,
                };
                tableH.AddCell(celdaTotal_carrito);
                var disclamer = "Precio Sujeto a Cambios Sin Previo Aviso y Exsitencia del Artículo";
                // The notice spans the full table width in gray text on a light gray background,
                // as the last row of the item table.
                var celdaDisclamer = new PdfPCell(new Phrase(disclamer.ToString(), segundoFooter))
                {
                    Colspan = 5,
                    HorizontalAlignment = 2,
                    BackgroundColor = new BaseColor(236, 240, 241),
                    Border = 0,
                };
                tableH.AddCell(celdaDisclamer);
                _document.Add(tableH);

                // Closing the document completes the PDF in the memory stream, so the bytes are
                // read only after this call.
                _document.Close();



                return _memoryStream.ToArray();


            }

            /// <summary>
            /// Loads the logo from a path and applies the same scaling as the byte overload.
            /// </summary>
            private static PdfPCell LogoCell(string path)
            {
                iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(path);
                float actualWidth = image.Width;
                float actualHeight = image.Height;

                float sizeSet = 68;
                float perc = sizeSet * 250 / actualWidth;
                return ImageToCell(perc, Element.ALIGN_CENTER, image);
            }

            /// <summary>
            /// Scales the logo to a fixed rendered width. For example, a 500-pixel-wide image gets
            /// perc = 68 × 250 / 500 = 34 percent, which is 170 units. Any width gives 170 because
            /// width × (17000 / width) / 100 = 170.
            /// </summary>
            private static PdfPCell LogoCell(byte[] bytes)
            {
                var image = iTextSharp.text.Image.GetInstance(bytes);
                var actualWidth = image.Width;

                float sizeSet = 68;
                float perc = sizeSet * 250 / actualWidth;
                return ImageToCell(perc, Element.ALIGN_CENTER, image);
            }

            /// <summary>
            /// Applies the percentage scale to the image and puts it in a borderless, vertically
            /// centred cell. The cell has no top or bottom padding and a fixed Rowspan of 4, so
            /// every caller's cell spans four rows of its table.
            /// </summary>
            private static PdfPCell ImageToCell(float scale, int align, iTextSharp.text.Image image)
            {
                image.ScalePercent(scale);
                return new PdfPCell(image)
                {
                    BorderColor = iTextSharp.text.BaseColor.White,
                    VerticalAlignment = Element.ALIGN_MIDDLE,
                    HorizontalAlignment = align,
                    PaddingBottom = 0f,
                    PaddingTop = 0f,
                    Rowspan = 4,
                    Border = 0
                };
            }


            /// <summary>
            /// Crea y configura la celda de la imagen del PDF
            /// </summary>
            private static PdfPCell ImageCell(string path, float scale, int align)
            {
                // Uses the caller's scale and alignment as given, unlike LogoCell, which derives
                // the scale from the image width.
                iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(path);
                return ImageToCell(scale, align, image);
            }

        }
    }
