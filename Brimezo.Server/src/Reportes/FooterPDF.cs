/*
 * Draws a two-row footer on each PDF page as it is finished: the page number right-aligned above a
 * centred date and time, placed near the bottom margin.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Brimezo.Server.Reportes
{
    public class FooterPDF : PdfPageEventHelper
    {
        // write on end of each page
        public override void OnEndPage(PdfWriter writer, Document document)
        {
            AddPageNumber(writer, document);
        }
        readonly Font _pageNumberFont = new Font(Font.COURIER, 8, Font.NORMAL, BaseColor.Black);
        public void AddPageNumber(PdfWriter writer, Document document)
        {
            PdfPTable footerTbl = new PdfPTable(1);
            // The "00" format pads to at least two digits: page 3 gives "03", page 100 gives
            // "100".
            String text = "Página:" + writer.PageNumber.ToString("00");
            String text2 = "Fecha & Hora:" + DateTime.Now.ToString("MM/dd/yyyy h:mm tt");
            PdfPCell cell = new PdfPCell(new Phrase(text, _pageNumberFont));
            cell.HorizontalAlignment = Element.ALIGN_RIGHT;
            cell.Border = 0;
            footerTbl.AddCell(cell);
            cell = new PdfPCell(new Phrase(text2, _pageNumberFont));
            cell.HorizontalAlignment = Element.ALIGN_CENTER;
            cell.Border = 0;
            footerTbl.AddCell(cell);
            // An absolute width must be set before WriteSelectedRows can position the table.
            footerTbl.TotalWidth = 450;

            // Rows 0 to -1 mean all rows; the y value is the table's top edge, 10 points above the
            // bottom margin.
            footerTbl.WriteSelectedRows(0, -1, document.Left+ 80f, document.Bottom+10, writer.DirectContent);

        }

    }
}
