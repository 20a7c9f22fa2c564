/*
 * Turns the bytes of a stamped payroll CFDI into a PDF receipt in two steps. Leer parses the XML
 * into a flat Datos object with its Linea lists, and Report lays that object out with iTextSharp
 * tables and returns the PDF bytes. Leer finds elements and attributes by local name only, through
 * the Elem, Desc, Elems and Attr helpers, so namespace prefixes never matter and a missing node
 * gives null instead of an exception. Report expects a non-null Datos, which Leer returns only
 * when the XML parses. The static colors and the es-MX culture are shared by every call.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Brimezo.Server.Reportes
{
    // Representación impresa del recibo de nómina (CFDI de nómina 1.2).
    public class PDF_ReciboNomina
    {
        /// <summary>
        /// Header blue for title text, table heading backgrounds, the separator rule and the
        /// net-pay band. It and the colors below are shared read-only by every report.
        /// </summary>
        private static readonly BaseColor ColorEncabezado    = new BaseColor(30, 80, 140);
        private static readonly BaseColor ColorSubEncabezado = new BaseColor(220, 230, 242);
        /// <summary>
        /// Light shade for every second line in TablaLineas and for the label cells of the worker
        /// grid.
        /// </summary>
        private static readonly BaseColor ColorFilaAlterna   = new BaseColor(245, 248, 252);
        /// <summary>
        /// Mexican Spanish culture for currency and N2 output, so 1234.5 prints as $1,234.50; Dec
        /// parses with the invariant culture instead.
        /// </summary>
        private static readonly CultureInfo CultureMx = new CultureInfo("es-MX");

        /// <summary>
        /// One earning, deduction or other-payment line. Leer fills both amounts only for earnings.
        /// Deductions and other payments put their single amount in Gravado and leave Exento at 0,
        /// so Importe still equals that amount.
        /// </summary>
        public class Linea
        {
            public string Tipo { get; set; }
            public string Clave { get; set; }
            public string Concepto { get; set; }
            public decimal Gravado { get; set; }
            public decimal Exento { get; set; }
            /// <summary>
            /// Derived, not stored: Gravado 800 and Exento 200 give 1000.
            /// </summary>
            public decimal Importe { get { return Gravado + Exento; } }
        }

        /// <summary>
        /// Flat copy of the receipt values read by Leer. Text fields stay null when their attribute
        /// is absent, and numeric fields fall back to 0 through Dec. Report prints a dash for blank
        /// text in the label-value cells and cards.
        /// </summary>
        public class Datos
        {
            /// <summary>
            /// Set from the caller's flag, not from the XML; when true, Report adds the red
            /// test-receipt banner.
            /// </summary>
            public bool EsPrueba { get; set; }
            public string EmisorRfc { get; set; }
            public string EmisorNombre { get; set; }
            public string RegimenFiscal { get; set; }
            public string LugarExpedicion { get; set; }
            public string RegistroPatronal { get; set; }

            public string Nombre { get; set; }
            public string Rfc { get; set; }
            public string Curp { get; set; }
            public string Nss { get; set; }
            public string NumEmpleado { get; set; }
            public string Puesto { get; set; }
            public string TipoContrato { get; set; }
            public string TipoRegimen { get; set; }
            public string PeriodicidadPago { get; set; }
            public string ClaveEntFed { get; set; }
            /// <summary>
            /// Raw seniority value as written in the XML, for example P52W; DescAntiguedad turns
            /// the week form into words only when printing.
            /// </summary>
            public string Antiguedad { get; set; }
            public string FechaInicioRelLaboral { get; set; }
            public decimal SalarioBaseCotApor { get; set; }
            public decimal SalarioDiarioIntegrado { get; set; }

            public string Serie { get; set; }
            public string Folio { get; set; }

            public string Uuid { get; set; }
            public string Fecha { get; set; }
            public string FechaTimbrado { get; set; }
            public string NoCertificado { get; set; }
            public string NoCertificadoSat { get; set; }
            public string SelloCfd { get; set; }
            public string SelloSat { get; set; }

            public string FechaInicialPago { get; set; }
            public string FechaFinalPago { get; set; }
            public string FechaPago { get; set; }
            /// <summary>
            /// Whole days only: Leer truncates the parsed decimal, so 14.5 becomes 14.
            /// </summary>
            public int NumDiasPagados { get; set; }
            public decimal TotalPercepciones { get; set; }
            public decimal TotalDeducciones { get; set; }
            public decimal TotalOtrosPagos { get; set; }

            public decimal SubTotal { get; set; }
            public decimal Descuento { get; set; }
            public decimal Total { get; set; }

            /// <summary>
            /// Get-only and created empty, so these lists are never null and Leer just appends to
            /// them.
            /// </summary>
            public List<Linea> Percepciones { get; } = new List<Linea>();
            public List<Linea> Deducciones { get; } = new List<Linea>();
            public List<Linea> OtrosPagos { get; } = new List<Linea>();
        }

        /// <summary>
        /// Parses the stamped XML into Datos. Returns null for null or empty input or when the
        /// bytes are not well-formed XML; other load errors are not caught. Missing elements never
        /// throw, because every helper accepts null and passes it on, so a partial document yields
        /// a Datos with null text and zero amounts.
        /// </summary>
        public static Datos Leer(byte[] xmlBytes, bool esPrueba)
        {
            if (xmlBytes == null || xmlBytes.Length == 0) return null;
            XDocument doc;
            try
            {
                // The stream is disposed right after loading; the XDocument keeps the whole tree
                // in memory.
                using (var ms = new MemoryStream(xmlBytes))
                    doc = XDocument.Load(ms);
            }
            catch (XmlException)
            {
                return null;
            }

            var comp = doc.Root;
            if (comp == null) return null;

            // Emisor and Receptor are looked up as direct children of the root, so the same-named
            // elements inside the payroll node are not picked up here.
            var emisor = Elem(comp, "Emisor");
            var receptor = Elem(comp, "Receptor");
            // Nomina and the stamp sit deeper in the tree, so they are searched among all
            // descendants, and the first match in document order wins.
            var nomina = Desc(comp, "Nomina");
            // These are the payroll node's own Emisor and Receptor children, which hold the
            // employer registration and the worker's payroll data.
            var nomEmisor = Elem(nomina, "Emisor");
            var nomReceptor = Elem(nomina, "Receptor");
            var timbre = Desc(comp, "TimbreFiscalDigital");

            // Where two sources exist, the first non-null wins. This applies to the seniority
            // attribute with or without the diaeresis, and to the seal taken from the stamp or
            // else from the comprobante.
            var d = new Datos
            {
                EsPrueba = esPrueba,
                EmisorRfc = Attr(emisor, "Rfc"),
                EmisorNombre = Attr(emisor, "Nombre"),
                RegimenFiscal = Attr(emisor, "RegimenFiscal"),
                LugarExpedicion = Attr(comp, "LugarExpedicion"),
                RegistroPatronal = Attr(nomEmisor, "RegistroPatronal"),

                Nombre = Attr(receptor, "Nombre"),
                Rfc = Attr(receptor, "Rfc"),
                Curp = Attr(nomReceptor, "Curp"),
                Nss = Attr(nomReceptor, "NumSeguridadSocial"),
                NumEmpleado = Attr(nomReceptor, "NumEmpleado"),
                Puesto = Attr(nomReceptor, "Puesto"),
                TipoContrato = Attr(nomReceptor, "TipoContrato"),
                TipoRegimen = Attr(nomReceptor, "TipoRegimen"),
                PeriodicidadPago = Attr(nomReceptor, "PeriodicidadPago"),
                ClaveEntFed = Attr(nomReceptor, "ClaveEntFed"),
                Antiguedad = Attr(nomReceptor, "Antigüedad") ?? Attr(nomReceptor, "Antiguedad"),
                FechaInicioRelLaboral = Attr(nomReceptor, "FechaInicioRelLaboral"),
                SalarioBaseCotApor = Dec(Attr(nomReceptor, "SalarioBaseCotApor")),
                SalarioDiarioIntegrado = Dec(Attr(nomReceptor, "SalarioDiarioIntegrado")),

                Serie = Attr(comp, "Serie"),
                Folio = Attr(comp, "Folio"),

                Uuid = Attr(timbre, "UUID"),
                Fecha = Attr(comp, "Fecha"),
                FechaTimbrado = Attr(timbre, "FechaTimbrado"),
                NoCertificado = Attr(comp, "NoCertificado"),
                NoCertificadoSat = Attr(timbre, "NoCertificadoSAT"),
                SelloCfd = Attr(timbre, "SelloCFD") ?? Attr(comp, "Sello"),
                SelloSat = Attr(timbre, "SelloSAT"),

                FechaInicialPago = Attr(nomina, "FechaInicialPago"),
                FechaFinalPago = Attr(nomina, "FechaFinalPago"),
                FechaPago = Attr(nomina, "FechaPago"),
                NumDiasPagados = (int)Dec(Attr(nomina, "NumDiasPagados")),
                TotalPercepciones = Dec(Attr(nomina, "TotalPercepciones")),
                TotalDeducciones = Dec(Attr(nomina, "TotalDeducciones")),
                TotalOtrosPagos = Dec(Attr(nomina, "TotalOtrosPagos")),

                SubTotal = Dec(Attr(comp, "SubTotal")),
                Descuento = Dec(Attr(comp, "Descuento")),
                Total = Dec(Attr(comp, "Total"))
            };

            // Elems returns an empty sequence when a section is absent, so a receipt without
            // earnings, deductions or other payments just leaves that list empty.
            foreach (var p in Elems(Elem(nomina, "Percepciones"), "Percepcion"))
                d.Percepciones.Add(new Linea
                {
                    Tipo = Attr(p, "TipoPercepcion"),
                    Clave = Attr(p, "Clave"),
                    Concepto = Attr(p, "Concepto"),
                    Gravado = Dec(Attr(p, "ImporteGravado")),
                    Exento = Dec(Attr(p, "ImporteExento"))
                });
            // Deductions carry a single Importe, stored in Gravado so Linea.Importe and the
            // printed amount match it.
            foreach (var de in Elems(Elem(nomina, "Deducciones"), "Deduccion"))
                d.Deducciones.Add(new Linea
                {
                    Tipo = Attr(de, "TipoDeduccion"),
                    Clave = Attr(de, "Clave"),
                    Concepto = Attr(de, "Concepto"),
                    Gravado = Dec(Attr(de, "Importe"))
                });
            foreach (var o in Elems(Elem(nomina, "OtrosPagos"), "OtroPago"))
            {
                // When an other payment has a SubsidioAlEmpleo child, its caused subsidy is
                // appended to the concept text: Concepto Subsidio with SubsidioCausado 150.5
                // becomes Subsidio (subsidio causado 150.50).
                var sub1 = Elem(o, "SubsidioAlEmpleo");
                d.OtrosPagos.Add(new Linea
                {
                    Tipo = Attr(o, "TipoOtroPago"),
                    Clave = Attr(o, "Clave"),
                    Concepto = sub1 != null
                        ? Attr(o, "Concepto") + " (subsidio causado " + Dec(Attr(sub1, "SubsidioCausado")).ToString("N2", CultureMx) + ")"
                        : Attr(o, "Concepto"),
                    Gravado = Dec(Attr(o, "Importe"))
                });
            }

            return d;
        }

        /// <summary>
        /// Renders one receipt to PDF bytes; d must not be null. Sections are added top to bottom:
        /// header, rule, optional test banner, worker data, pay period cards, earnings and
        /// deductions side by side, other payments when present, totals, stamp data and the closing
        /// note. Every total shown comes from the XML attributes in d, not from summing the lines.
        /// </summary>
        public byte[] Report(Datos d)
        {
            var ms = new MemoryStream();
            // Letter page with 28-point side margins and 34-point top and bottom margins.
            var doc = new Document(PageSize.Letter, 28f, 28f, 34f, 34f);
            var writer = PdfWriter.GetInstance(doc, ms);
            // The page event and the title are set before Open, because metadata is only written
            // if added before opening and content may only be added after it.
            writer.PageEvent = new FooterPDF();
            doc.AddTitle("Recibo de nomina " + d.Serie + "-" + d.Folio);
            doc.Open();

            // Standard Helvetica faces, not embedded, with CP1252 encoding, which covers the
            // accented Spanish letters, the em dash and the middle dot used in the text.
            var baseFont = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            var bold = BaseFont.CreateFont(BaseFont.HELVETICA_BOLD, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
            var fTitulo = new Font(bold, 15, 0, ColorEncabezado);
            var fEmpresa = new Font(baseFont, 9, 0, new BaseColor(80, 80, 80));
            var fHeader = new Font(bold, 8, 0, BaseColor.White);
            var fNormal = new Font(baseFont, 8, 0, BaseColor.Black);
            var fBold = new Font(bold, 8, 0, BaseColor.Black);
            var fChico = new Font(baseFont, 6.5f, 0, new BaseColor(110, 110, 110));
            var fSeccion = new Font(bold, 9.5f, 0, ColorEncabezado);

            // Header row: the left cell (62 percent) holds the employer name and data, and the
            // right cell (38 percent) holds the receipt title and series-folio.
            var enc = new PdfPTable(new float[] { 62, 38 }) { WidthPercentage = 100 };
            var izq = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingBottom = 4f };
            izq.AddElement(new Paragraph(d.EmisorNombre ?? "", fTitulo));
            izq.AddElement(new Paragraph("RFC: " + d.EmisorRfc + "   Régimen: " + d.RegimenFiscal, fEmpresa));
            izq.AddElement(new Paragraph("Registro patronal: " + d.RegistroPatronal + "   Lugar de expedición: " + d.LugarExpedicion, fEmpresa));
            enc.AddCell(izq);
            var der = new PdfPCell { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };
            der.AddElement(new Paragraph("RECIBO DE NÓMINA", new Font(bold, 11, 0, ColorEncabezado)) { Alignment = Element.ALIGN_RIGHT });
            der.AddElement(new Paragraph(d.Serie + "-" + d.Folio, new Font(bold, 10, 0, BaseColor.Black)) { Alignment = Element.ALIGN_RIGHT });
            der.AddElement(new Paragraph("CFDI 4.0 · Nómina 1.2", fEmpresa) { Alignment = Element.ALIGN_RIGHT });
            enc.AddCell(der);
            doc.Add(enc);

            // A single blank cell with only a thick bottom border draws the rule under the header.
            var sep = new PdfPTable(1) { WidthPercentage = 100 };
            sep.AddCell(new PdfPCell(new Phrase(" ")) { Border = Rectangle.BOTTOM_BORDER, BorderColor = ColorEncabezado, BorderWidth = 1.5f, PaddingBottom = 3f });
            doc.Add(sep);

            // Shown only when the caller marked the receipt as a test.
            if (d.EsPrueba)
            {
                var aviso = new PdfPTable(1) { WidthPercentage = 100, SpacingBefore = 5f };
                aviso.AddCell(new PdfPCell(new Phrase("COMPROBANTE DE PRUEBA — sin validez fiscal", new Font(bold, 9, 0, BaseColor.White)))
                {
                    BackgroundColor = new BaseColor(180, 0, 0),
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Padding = 4f,
                    Border = Rectangle.NO_BORDER
                });
                doc.Add(aviso);
            }

            doc.Add(new Paragraph(" ", fChico));
            doc.Add(new Paragraph("Datos del trabajador", fSeccion) { SpacingAfter = 3f });
            // Four columns hold two label-value pairs per row. Each AgregarPar call adds two
            // cells, so the fourteen calls fill exactly seven rows; keep the number of pairs even
            // so the last row is complete.
            var perso = new PdfPTable(new float[] { 16, 34, 16, 34 }) { WidthPercentage = 100 };
            AgregarPar(perso, "Nombre", d.Nombre, fBold, fNormal);
            AgregarPar(perso, "No. empleado", d.NumEmpleado, fBold, fNormal);
            AgregarPar(perso, "RFC", d.Rfc, fBold, fNormal);
            AgregarPar(perso, "CURP", d.Curp, fBold, fNormal);
            AgregarPar(perso, "NSS", d.Nss, fBold, fNormal);
            AgregarPar(perso, "Puesto", d.Puesto, fBold, fNormal);
            AgregarPar(perso, "Tipo contrato", d.TipoContrato, fBold, fNormal);
            AgregarPar(perso, "Régimen", d.TipoRegimen, fBold, fNormal);
            // Periodicity codes are translated to words, and unknown codes print as they are.
            AgregarPar(perso, "Periodicidad", DescPeriodicidad(d.PeriodicidadPago), fBold, fNormal);
            AgregarPar(perso, "Entidad", d.ClaveEntFed, fBold, fNormal);
            AgregarPar(perso, "Inicio relación", d.FechaInicioRelLaboral, fBold, fNormal);
            AgregarPar(perso, "Antigüedad", DescAntiguedad(d.Antiguedad), fBold, fNormal);
            AgregarPar(perso, "Salario base cot.", Money(d.SalarioBaseCotApor), fBold, fNormal);
            AgregarPar(perso, "Salario diario int.", Money(d.SalarioDiarioIntegrado), fBold, fNormal);
            doc.Add(perso);

            doc.Add(new Paragraph(" ", fChico));
            // Four equal cards form one row for the pay period.
            var periodo = new PdfPTable(new float[] { 25, 25, 25, 25 })
            {
                WidthPercentage = 100,
                SpacingAfter = 6f
            };
            periodo.AddCell(Tarjeta("Periodo del", d.FechaInicialPago, fBold, fNormal));
            periodo.AddCell(Tarjeta("al", d.FechaFinalPago, fBold, fNormal));
            periodo.AddCell(Tarjeta("Fecha de pago", d.FechaPago, fBold, fNormal));
            // The day count is printed with the invariant culture, so no grouping is applied.
            periodo.AddCell(Tarjeta("Días pagados", d.NumDiasPagados.ToString(CultureInfo.InvariantCulture), fBold, fNormal));
            doc.Add(periodo);

            // An outer two-column table places the earnings and deductions tables side by side;
            // the inner paddings leave a gap between them.
            var cuerpo = new PdfPTable(new float[] { 50, 50 }) { WidthPercentage = 100 };
            cuerpo.DefaultCell.Border = Rectangle.NO_BORDER;
            cuerpo.DefaultCell.Padding = 0f;

            var colIzq = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingRight = 4f };
            // Only earnings get separate taxed and exempt columns.
            colIzq.AddElement(TablaLineas("Percepciones", d.Percepciones, true, fHeader, fNormal, fBold, d.TotalPercepciones));
            cuerpo.AddCell(colIzq);

            var colDer = new PdfPCell { Border = Rectangle.NO_BORDER, PaddingLeft = 4f };
            colDer.AddElement(TablaLineas("Deducciones", d.Deducciones, false, fHeader, fNormal, fBold, d.TotalDeducciones));
            cuerpo.AddCell(colDer);
            doc.Add(cuerpo);

            // The other-payments table is added only when there are lines, but its total still
            // appears in the totals block below.
            if (d.OtrosPagos.Count > 0)
            {
                doc.Add(new Paragraph(" ", fChico));
                doc.Add(TablaLineas("Otros pagos", d.OtrosPagos, false, fHeader, fNormal, fBold, d.TotalOtrosPagos));
            }

            doc.Add(new Paragraph(" ", fChico));
            // Each row is three cells, and an empty 55 percent spacer pushes the label and value
            // to the right. Deductions print with a leading minus, so 500 shows as -$500.00.
            var total = new PdfPTable(new float[] { 55, 25, 20 }) { WidthPercentage = 100 };
            total.AddCell(new PdfPCell(new Phrase("")) { Border = Rectangle.NO_BORDER });
            total.AddCell(EtiquetaTotal("Total percepciones", fBold));
            total.AddCell(ValorTotal(Money(d.TotalPercepciones), fNormal));
            total.AddCell(new PdfPCell(new Phrase("")) { Border = Rectangle.NO_BORDER });
            total.AddCell(EtiquetaTotal("Total otros pagos", fBold));
            total.AddCell(ValorTotal(Money(d.TotalOtrosPagos), fNormal));
            total.AddCell(new PdfPCell(new Phrase("")) { Border = Rectangle.NO_BORDER });
            total.AddCell(EtiquetaTotal("Total deducciones", fBold));
            total.AddCell(ValorTotal("-" + Money(d.TotalDeducciones), fNormal));
            total.AddCell(new PdfPCell(new Phrase("")) { Border = Rectangle.NO_BORDER });
            // Net paid shows the comprobante Total read from the XML, not a value computed from
            // the rows above.
            total.AddCell(new PdfPCell(new Phrase("NETO PAGADO", new Font(bold, 10, 0, BaseColor.White)))
            {
                BackgroundColor = ColorEncabezado,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 5f,
                Border = Rectangle.NO_BORDER
            });
            total.AddCell(new PdfPCell(new Phrase(Money(d.Total), new Font(bold, 10, 0, BaseColor.White)))
            {
                BackgroundColor = ColorEncabezado,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 5f,
                Border = Rectangle.NO_BORDER
            });
            doc.Add(total);

            doc.Add(new Paragraph(" ", fChico));
            doc.Add(new Paragraph("Datos del timbre fiscal digital", fSeccion) { SpacingAfter = 3f });
            // Stamp data uses a narrow label column; the two seals are long strings printed in the
            // small font so they wrap inside the wide value column.
            var fiscal = new PdfPTable(new float[] { 22, 78 }) { WidthPercentage = 100 };
            AgregarFiscal(fiscal, "Folio fiscal (UUID)", d.Uuid, fBold, fNormal);
            AgregarFiscal(fiscal, "Fecha de emisión", d.Fecha, fBold, fNormal);
            AgregarFiscal(fiscal, "Fecha de timbrado", d.FechaTimbrado, fBold, fNormal);
            AgregarFiscal(fiscal, "No. certificado", d.NoCertificado, fBold, fNormal);
            AgregarFiscal(fiscal, "No. certificado SAT", d.NoCertificadoSat, fBold, fNormal);
            AgregarFiscal(fiscal, "Sello digital del CFDI", d.SelloCfd, fBold, fChico);
            AgregarFiscal(fiscal, "Sello del SAT", d.SelloSat, fBold, fChico);
            doc.Add(fiscal);

            doc.Add(new Paragraph("Este documento es una representación impresa de un CFDI. El comprobante fiscal es el archivo XML timbrado.", fChico)
            {
                SpacingBefore = 6f,
                Alignment = Element.ALIGN_CENTER
            });

            // Close finishes the PDF, so the bytes are read only afterwards; ToArray still works
            // once the MemoryStream is closed.
            doc.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Builds a titled table of lines, with four columns when conGravadoExento is set and three
        /// otherwise. The title, the empty-list message and the total label span the columns, so
        /// each row is complete. total is printed as the caller gives it.
        /// </summary>
        private static PdfPTable TablaLineas(string titulo, List<Linea> lineas, bool conGravadoExento,
            Font fEncabezado, Font fNormal, Font fBold, decimal total)
        {
            var anchos = conGravadoExento
                ? new float[] { 12, 44, 22, 22 }
                : new float[] { 14, 60, 26 };
            var t = new PdfPTable(anchos) { WidthPercentage = 100 };
            var enc = new PdfPCell(new Phrase(titulo, fEncabezado))
            {
                BackgroundColor = ColorEncabezado,
                Colspan = anchos.Length,
                HorizontalAlignment = Element.ALIGN_LEFT,
                Padding = 4f,
                Border = Rectangle.NO_BORDER
            };
            t.AddCell(enc);
            t.AddCell(Encabezado("Clave", fEncabezado));
            t.AddCell(Encabezado("Concepto", fEncabezado));
            if (conGravadoExento)
            {
                t.AddCell(Encabezado("Gravado", fEncabezado));
                t.AddCell(Encabezado("Exento", fEncabezado));
            }
            else
            {
                t.AddCell(Encabezado("Importe", fEncabezado));
            }

            // An empty list gets one spanning message row, and the loop below then adds nothing.
            if (lineas.Count == 0)
            {
                t.AddCell(new PdfPCell(new Phrase("Sin movimientos", fNormal))
                {
                    Colspan = anchos.Length,
                    HorizontalAlignment = Element.ALIGN_CENTER,
                    Padding = 6f,
                    Border = Rectangle.BOTTOM_BORDER,
                    BorderColor = new BaseColor(220, 220, 220)
                });
            }

            // Shading alternates starting with white: the first line is white, the second shaded,
            // the third white.
            var alterna = false;
            foreach (var l in lineas)
            {
                var bg = alterna ? ColorFilaAlterna : BaseColor.White;
                alterna = !alterna;
                t.AddCell(Dato(l.Tipo, fNormal, bg, Element.ALIGN_CENTER));
                t.AddCell(Dato(l.Concepto, fNormal, bg, Element.ALIGN_LEFT));
                if (conGravadoExento)
                {
                    t.AddCell(Dato(Money(l.Gravado), fNormal, bg, Element.ALIGN_RIGHT));
                    t.AddCell(Dato(Money(l.Exento), fNormal, bg, Element.ALIGN_RIGHT));
                }
                else
                {
                    t.AddCell(Dato(Money(l.Gravado), fNormal, bg, Element.ALIGN_RIGHT));
                }
            }

            // The label spans all columns but the last, and the value cell completes the row.
            t.AddCell(new PdfPCell(new Phrase("Total", fBold))
            {
                Colspan = anchos.Length - 1,
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 4f,
                BackgroundColor = ColorSubEncabezado,
                Border = Rectangle.TOP_BORDER,
                BorderColor = ColorEncabezado
            });
            t.AddCell(new PdfPCell(new Phrase(Money(total), fBold))
            {
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 4f,
                BackgroundColor = ColorSubEncabezado,
                Border = Rectangle.TOP_BORDER,
                BorderColor = ColorEncabezado
            });

            return t;
        }

        /// <summary>
        /// Adds a shaded label cell and a value cell; a null or blank value prints as a dash.
        /// </summary>
        private static void AgregarPar(PdfPTable tbl, string etiqueta, string valor, Font fBold, Font fNormal)
        {
            tbl.AddCell(new PdfPCell(new Phrase(etiqueta, fBold))
            {
                Border = Rectangle.NO_BORDER,
                Padding = 2f,
                BackgroundColor = ColorFilaAlterna
            });
            tbl.AddCell(new PdfPCell(new Phrase(string.IsNullOrWhiteSpace(valor) ? "—" : valor, fNormal))
            {
                Border = Rectangle.NO_BORDER,
                Padding = 2f
            });
        }

        /// <summary>
        /// Same as AgregarPar but without label shading and with a caller-chosen value font, used
        /// for the small seal text.
        /// </summary>
        private static void AgregarFiscal(PdfPTable tbl, string etiqueta, string valor, Font fBold, Font fValor)
        {
            tbl.AddCell(new PdfPCell(new Phrase(etiqueta, fBold))
            {
                Border = Rectangle.NO_BORDER,
                Padding = 2f
            });
            tbl.AddCell(new PdfPCell(new Phrase(string.IsNullOrWhiteSpace(valor) ? "—" : valor, fValor))
            {
                Border = Rectangle.NO_BORDER,
                Padding = 2f
            });
        }

        /// <summary>
        /// Boxed card cell with the label above the value; a blank value shows as a dash.
        /// </summary>
        private static PdfPCell Tarjeta(string etiqueta, string valor, Font fBold, Font fNormal)
        {
            var c = new PdfPCell
            {
                BackgroundColor = ColorSubEncabezado,
                Border = Rectangle.BOX,
                BorderColor = new BaseColor(200, 215, 235),
                Padding = 5f
            };
            c.AddElement(new Paragraph(etiqueta, fBold));
            c.AddElement(new Paragraph(string.IsNullOrWhiteSpace(valor) ? "—" : valor, fNormal));
            return c;
        }

        private static PdfPCell Encabezado(string texto, Font font)
        {
            return new PdfPCell(new Phrase(texto, font))
            {
                BackgroundColor = ColorEncabezado,
                HorizontalAlignment = Element.ALIGN_CENTER,
                Padding = 4f,
                Border = Rectangle.NO_BORDER
            };
        }

        /// <summary>
        /// Body cell with a light bottom rule; null text prints as empty.
        /// </summary>
        private static PdfPCell Dato(string texto, Font font, BaseColor bg, int align)
        {
            return new PdfPCell(new Phrase(texto ?? "", font))
            {
                BackgroundColor = bg,
                HorizontalAlignment = align,
                Padding = 3f,
                Border = Rectangle.BOTTOM_BORDER,
                BorderColor = new BaseColor(225, 225, 225)
            };
        }

        private static PdfPCell EtiquetaTotal(string texto, Font font)
        {
            return new PdfPCell(new Phrase(texto, font))
            {
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 3f,
                Border = Rectangle.NO_BORDER
            };
        }

        /// <summary>
        /// Value cell of the totals block, underlined with a light rule.
        /// </summary>
        private static PdfPCell ValorTotal(string texto, Font font)
        {
            return new PdfPCell(new Phrase(texto, font))
            {
                HorizontalAlignment = Element.ALIGN_RIGHT,
                Padding = 3f,
                Border = Rectangle.BOTTOM_BORDER,
                BorderColor = new BaseColor(220, 220, 220)
            };
        }

        /// <summary>
        /// Currency with two decimals in the Mexican format: 1234.5 gives $1,234.50.
        /// </summary>
        private static string Money(decimal v)
        {
            return v.ToString("C2", CultureMx);
        }

        /// <summary>
        /// Maps the five frequency codes to words; anything else, including null, is returned
        /// unchanged.
        /// </summary>
        private static string DescPeriodicidad(string clave)
        {
            switch (clave)
            {
                case "01": return "Diaria";
                case "02": return "Semanal";
                case "03": return "Catorcenal";
                case "04": return "Quincenal";
                case "05": return "Mensual";
                default: return clave;
            }
        }

        /// <summary>
        /// Turns a week-count duration into words: P52W gives 52 semanas and P1W gives 1 semana.
        /// Blank input returns null. Any other form, such as one with years or days or a
        /// non-numeric middle, is returned trimmed.
        /// </summary>
        private static string DescAntiguedad(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return null;
            var v = valor.Trim();
            if (v.StartsWith("P", StringComparison.OrdinalIgnoreCase) && v.EndsWith("W", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the characters between the leading P and the trailing W; for PW this is
                // empty, the parse fails and the value is returned as is.
                var semanas = v.Substring(1, v.Length - 2);
                if (int.TryParse(semanas, out int s))
                    return s + (s == 1 ? " semana" : " semanas");
            }
            return v;
        }

        /// <summary>
        /// Parses with the invariant culture and any number style, so 1,234.50 gives 1234.50; null
        /// or unparseable text gives 0 instead of an error.
        /// </summary>
        private static decimal Dec(string v)
        {
            if (!decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)) return 0;
            return d;
        }

        /// <summary>
        /// Returns the first direct child with this local name, ignoring namespaces; a null parent
        /// gives null.
        /// </summary>
        private static XElement Elem(XElement padre, string nombre)
        {
            if (padre == null) return null;
            return padre.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);
        }

        /// <summary>
        /// Like Elem but searches all descendants in document order.
        /// </summary>
        private static XElement Desc(XElement padre, string nombre)
        {
            if (padre == null) return null;
            return padre.Descendants().FirstOrDefault(x => x.Name.LocalName == nombre);
        }

        /// <summary>
        /// Returns all direct children with this local name; a null parent yields an empty
        /// sequence, so callers can loop without checks.
        /// </summary>
        private static IEnumerable<XElement> Elems(XElement padre, string nombre)
        {
            return padre?.Elements().Where(x => x.Name.LocalName == nombre) ?? Enumerable.Empty<XElement>();
        }

        /// <summary>
        /// Returns the value of the first attribute with this local name, or null when the element
        /// or the attribute is missing.
        /// </summary>
        private static string Attr(XElement el, string nombre)
        {
            return el?.Attributes().FirstOrDefault(x => x.Name.LocalName == nombre)?.Value;
        }
    }
}
