/*
 * Turns a ticket DTO into a one-page-wide PDF for a 58 or 80 mm thermal roll: either a round slip
 * for kitchen or bar with each item's status, or a payment receipt ("Caja") with amounts and
 * payment details. Generar validates the input, then builds a list of paragraphs through its local
 * Add helper. It stacks them in a single-column table and measures that table so the page height
 * can match the content. Fonts are read from embedded resources on every call.
 */
namespace Brimezo.Server.Services.Restaurante;

using System.Globalization;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Brimezo.Shared.DTOs;

public static class RestauranteTicketPdf
{
    private static readonly CultureInfo Mx = CultureInfo.GetCultureInfo("es-MX");
    private const float Mm = 2.8346457f;

    /// <summary>
    /// Reads an embedded TrueType resource and builds a CP1252 font embedded in the PDF; a missing
    /// resource throws instead of falling back to a built-in font.
    /// </summary>
    private static BaseFont LoadFont(string name)
    {
        using var stream = typeof(RestauranteTicketPdf).Assembly
            .GetManifestResourceStream("Brimezo.Restaurante.Fonts." + name)
                ?? throw new InvalidOperationException("Falta la fuente de los tickets de restaurante.");
        using var memory = new MemoryStream();
        // CreateFont is given the font as a byte array, so the resource stream is copied fully
        // into memory first.
        stream.CopyTo(memory);
        return BaseFont.CreateFont(name, BaseFont.CP1252, true, false, memory.ToArray(), null);
    }

    /// <summary>
    /// The width and copy flag only change the layout. The ticket type decides between round and
    /// receipt content, and the resulting bytes are a complete PDF.
    /// </summary>
    public static byte[] Generar(TicketRestauranteDTO ticket, int widthMm, bool copy)
    {
        if (widthMm is not (58 or 80)) throw new RestauranteException("El papel debe ser de 58 u 80 mm.", 400);
        // A null ticket, identity or line list is rejected, as is a list of more than 1,000 lines,
        // before any layout work starts.
        if (ticket?.Identidad is null || ticket.Lineas is null || ticket.Lineas.Count > 1_000)
            throw new RestauranteException("El ticket no contiene un detalle válido.", 400);
        // Only the exact type "Caja" produces a receipt; any other or null type is printed as a
        // round slip.
        bool payment = ticket.Tipo == "Caja";
        if (payment && ticket.Cobro is null) throw new RestauranteException("El comprobante no tiene un cobro confirmado.", 400);

        // Page width and margin are in points; the margin is 3 mm on 58 mm paper and 4 mm on 80
        // mm. For 80 mm, width ≈ 226.8 pt and margin ≈ 11.3 pt, leaving about 204.1 pt for the
        // table.
        float width = widthMm * Mm, x = (widthMm == 58 ? 3 : 4) * Mm;
        var regular = LoadFont("DejaVuSans.ttf");
        var bold = LoadFont("DejaVuSans-Bold.ttf");
        var normal = new Font(regular, 9);
        var strong = new Font(bold, 10);
        var title = new Font(bold, 13);
        var small = new Font(regular, 7);
        var lines = new List<IElement>();

        Add(ticket.Identidad.Nombre ?? "Restaurante", strong, Element.ALIGN_CENTER, 3);
        if (copy) Add("COPIA", title, Element.ALIGN_CENTER, 3);
        Add(payment ? "COMPROBANTE DE PAGO" : (ticket.Tipo ?? "Comanda").ToUpperInvariant(), title, Element.ALIGN_CENTER, 3);
        Add(ticket.Mesa, title, Element.ALIGN_CENTER, 3);
        Add($"{ticket.Salon} · {ticket.Comensales} personas", normal, Element.ALIGN_CENTER, 3);
        Add("Atiende: " + ticket.Mesero, null, Element.ALIGN_LEFT, 3);
        Add((payment ? "Pago: " : "Enviada: ") + ticket.FechaUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture), null, Element.ALIGN_LEFT, 3);
        // On a slip, the round shows as the first 8 hex digits of ComandaId. If ComandaId is null,
        // the whole expression is null and only "Ronda " is printed.
        Add(payment ? $"Venta {ticket.Cobro!.FolioOrden} · Pago {ticket.Cobro.FolioPago}" : "Ronda " + ticket.ComandaId?.ToString("N")[..8], strong, Element.ALIGN_LEFT, 3);
        if (!payment)
        {
            // Statuses are a snapshot taken when the ticket was assembled, so the slip prints that
            // time and tells staff to recheck.
            Add("Estado consultado: " + ticket.ConsultadoUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture), small, Element.ALIGN_LEFT, 3);
            Add("Verifica el estado antes de preparar.", small, Element.ALIGN_LEFT, 3);
        }
        Add(new string('-', widthMm == 58 ? 24 : 36), small, Element.ALIGN_LEFT, 3);

        foreach (var row in ticket.Lineas)
        {
            Add($"{row.Cantidad} × {row.Producto}", strong, Element.ALIGN_LEFT, 3);
            if (!string.IsNullOrWhiteSpace(row.Notas)) Add(row.Notas!, payment ? normal : strong, Element.ALIGN_LEFT, 3);
            // A line without an amount prints as zero currency in the es-MX format.
            if (payment) Add(row.Importe.GetValueOrDefault().ToString("C", Mx), normal, Element.ALIGN_RIGHT, 3);
            else
            {
                // Delivered and cancelled items stay on the slip but are marked not to prepare;
                // any unlisted enum value prints a prompt to check.
                string state = row.Estado switch
                {
                    Brimezo.Shared.DTOs.EstadoLineaComanda.Pendiente => "PENDIENTE",
                    Brimezo.Shared.DTOs.EstadoLineaComanda.Preparando => "PREPARANDO",
                    Brimezo.Shared.DTOs.EstadoLineaComanda.Lista => "LISTA",
                    Brimezo.Shared.DTOs.EstadoLineaComanda.Entregada => "ENTREGADA - NO PREPARAR",
                    Brimezo.Shared.DTOs.EstadoLineaComanda.Cancelada => "CANCELADA - NO PREPARAR",
                    _ => "REVISAR ESTADO",
                };
                Add(state, strong, Element.ALIGN_LEFT, 3);
                if (!string.IsNullOrWhiteSpace(row.MotivoCancelacion)) Add("Motivo: " + row.MotivoCancelacion, null, Element.ALIGN_LEFT, 3);
            }
            Add(new string('-', widthMm == 58 ? 24 : 36), small, Element.ALIGN_LEFT, 3);
        }

        if (payment)
        {
            var cobro = ticket.Cobro!;
            // The total, received amount and change come from the recorded payment, not from the
            // lines; matching them is left to the caller.
            Add("TOTAL MXN " + cobro.Total.ToString("C", Mx), title, Element.ALIGN_RIGHT, 3);
            Add("Forma: " + cobro.FormaPago, null, Element.ALIGN_LEFT, 3);
            Add("Recibido: " + cobro.Recibido.ToString("C", Mx), null, Element.ALIGN_LEFT, 3);
            Add("Cambio: " + cobro.Cambio.ToString("C", Mx), null, Element.ALIGN_LEFT, 3);
            if (!string.IsNullOrWhiteSpace(cobro.Referencia)) Add("Referencia: " + cobro.Referencia, null, Element.ALIGN_LEFT, 3);
            Add("Importes con impuestos incluidos.", small, Element.ALIGN_LEFT, 3);
            Add("Gracias por tu visita.", normal, Element.ALIGN_CENTER, 3);
            Add("Comprobante de pago. No es CFDI.", small, Element.ALIGN_CENTER, 3);
        }
        else Add("Uso interno - no es una cuenta de cobro.", small, Element.ALIGN_CENTER, 3);
        // Receipts carry no ComandaId, so they print the account id instead.
        Add((ticket.ComandaId ?? ticket.CuentaId).ToString(), small, Element.ALIGN_CENTER, 3);
        Add("Brimezo · Restaurante", small, Element.ALIGN_CENTER, 3);

        // With SplitRows set and SplitLate off, rows that overflow the clamped page height
        // continue on a following page of the same size.
        var table = new PdfPTable(1) { TotalWidth = width - 2 * x, LockedWidth = true, SplitRows = true, SplitLate = false };
        foreach (var item in lines)
        {
            var c = new PdfPCell { Border = 0, Padding = 0 };
            c.AddElement(item);
            table.AddCell(c);
        }
        // Heights must be computed explicitly here because TotalHeight is read before the table is
        // added to a document; this only works because the width is locked.
        table.CalculateHeights(true);
        // Page height is content plus both margins plus 4 pt, held between 50 and 500 mm. For
        // example, 300 pt of content on 80 mm paper gives 300 + 22.7 + 4 ≈ 326.7 pt, about 115 mm.
        float height = Math.Clamp(table.TotalHeight + 2 * x + 4, 50 * Mm, 500 * Mm);
        using var output = new MemoryStream();
        var doc = new Document(new Rectangle(width, height), x, x, x, x);
        PdfWriter.GetInstance(doc, output);
        doc.Open();
        doc.Add(table);
        doc.Close();
        return output.ToArray();

        // Null text becomes an empty paragraph and a null font means the normal 9 pt font. Leading
        // is 1.25 times the font size, and KeepTogether keeps each paragraph from splitting.
        void Add(string text, Font? font = null, int align = Element.ALIGN_LEFT, float after = 3) =>
            lines.Add(new Paragraph(text ?? "", font ?? normal)
            {
                Alignment = align,
                SpacingAfter = after,
                KeepTogether = true,
                Leading = (font ?? normal).Size * 1.25f,
            });
    }

    // DejaVu es caja variable: el alto final se toma del contenido real.
}
