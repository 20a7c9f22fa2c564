/*
 * Tests for the bank statement parser, which takes raw file bytes, detects the format (here
 * Banorte CSV, Inbursa CSV or Inbursa xlsx) and returns movements, balances, warnings and errors.
 * Bad rows become warnings and leave the result valid, while an empty, unrecognized or unreadable
 * file yields errors. The Xlsx helper builds a minimal workbook zip in memory, so the spreadsheet
 * path is tested without fixture files.
 */
using System.IO.Compression;
using System.Text;
using Brimezo.Shared.Conciliacion;

namespace Brimezo.Tests.Shared;

public class EstadoCuentaParserTests
{
    /// <summary>
    /// Quoted header row shared by the Banorte tests; the rows appended to it must keep the same
    /// seven columns.
    /// </summary>
    private const string EncabezadoBanorte = "\"Fecha\",\"Movimiento\",\"Cód. Trans.\",\"Concepto\",\"Retiros\",\"Depósitos\",\"Saldos\"\n";

    private static byte[] Utf8(string texto) => Encoding.UTF8.GetBytes(texto);

    [Fact]
    public void Banorte_csv_lee_movimientos_y_senales_del_concepto()
    {
        // The date uses a Spanish month abbreviation with a period, and amounts carry thousands
        // separators. The concept holds the counterparty name, an 18-digit account, an RFC and a
        // folio range.
        var csv = EncabezadoBanorte
            + "\"04-Ago.-2025\",\"101\",\"3\",\"SPEI RECIBIDO DEL CLIENTE JUAN  PEREZ DE LA CLABE 012345678901234567 R.F.C. PEJJ800101AB1 PAGO A1234Y35\",\"\",\"2,902.50\",\"12,902.50\"\n"
            + "\"05-Ago.-2025\",\"102\",\"0\",\"COMISION\",\"100.00\",\"\",\"12,802.50\"\n";

        var r = EstadoCuentaParser.Parsear(Utf8(csv));

        Assert.True(r.EsValido);
        Assert.Equal("Banorte CSV", r.FormatoDetectado);
        Assert.Equal(2, r.Movimientos.Count);
        var deposito = r.Movimientos[0];
        Assert.Equal(new DateTime(2025, 8, 4), deposito.Fecha);
        Assert.Equal(2902.50m, deposito.Deposito);
        Assert.Null(deposito.Retiro);
        Assert.Equal("PEJJ800101AB1", deposito.RfcDetectado);
        // The double space in the name is collapsed to one.
        Assert.Equal("JUAN PEREZ", deposito.NombreDetectado);
        Assert.Equal("012345678901234567", deposito.CuentaContraparte);
        // A1234Y35 expands to two folios: the 35 after Y replaces the last two digits of A1234,
        // giving A1235.
        Assert.Equal(new[] { "A1234", "A1235" }, deposito.FoliosDetectados);
        // The opening balance is derived from the first row: 12,902.50 − 2,902.50 = 10,000.
        Assert.Equal(10000m, r.SaldoInicialCalculado);
        Assert.Equal(12802.50m, r.SaldoFinal);
        Assert.Empty(r.Advertencias);
    }

    [Fact]
    public void Saldo_discontinuo_y_fecha_ilegible_quedan_como_advertencias()
    {
        var csv = EncabezadoBanorte
            + "\"01/08/2025\",\"1\",\"0\",\"DEPOSITO\",\"\",\"500.00\",\"1,500.00\"\n"
            + "\"32-Xyz-2025\",\"2\",\"0\",\"BASURA\",\"\",\"1.00\",\"\"\n"
            + "\"02/08/2025\",\"3\",\"0\",\"RETIRO\",\"100.00\",\"\",\"1,300.00\"\n";

        var r = EstadoCuentaParser.Parsear(Utf8(csv));

        Assert.True(r.EsValido);
        Assert.Equal(2, r.Movimientos.Count);
        Assert.Contains(r.Advertencias, a => a.StartsWith("Línea 3") && a.Contains("fecha"));
        Assert.Contains(r.Advertencias, a => a.StartsWith("Línea 4") && a.Contains("no es continuo"));
    }

    [Fact]
    public void Inbursa_csv_se_reconoce_por_su_encabezado()
    {
        // A title line comes before the header, and the BALANCE INICIAL row, which has no date,
        // does not become a movement.
        var csv = "Estado de cuenta Inbursa\n"
            + "Fecha,Referencia,Concepto,Detalle,Cargo,Abono,Saldo\n"
            + ",,BALANCE INICIAL,,,,1000.00\n"
            + "2025-08-04,778899,TRASPASO SPEI,012345678901234567 BBVA MEXICO | COMERCIAL DEL NORTE SA,,250.00,1250.00\n";

        var r = EstadoCuentaParser.Parsear(Utf8(csv));

        Assert.Equal("Inbursa CSV", r.FormatoDetectado);
        var mov = Assert.Single(r.Movimientos);
        Assert.Equal("778899", mov.NumeroMovimiento);
        Assert.Equal(250m, mov.Deposito);
        Assert.Equal("012345678901234567", mov.CuentaContraparte);
        Assert.Equal("BBVA MEXICO", mov.BancoContraparte);
        // The Detalle field splits into an 18-digit account, the bank name before the pipe, and
        // the name after it.
        Assert.Equal("COMERCIAL DEL NORTE SA", mov.NombreDetectado);
        Assert.Empty(r.Advertencias);
    }

    [Fact]
    public void Inbursa_xlsx_lee_la_hoja_movimientos_con_fechas_seriales()
    {
        // Fila 2: fecha serial 45873 (2025-08-04), referencia numérica, cargo numérico.
        var hoja = "<row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"s\"><v>2</v></c>"
            + "<c r=\"E1\" t=\"s\"><v>3</v></c><c r=\"F1\" t=\"s\"><v>4</v></c><c r=\"G1\" t=\"s\"><v>5</v></c></row>"
            + "<row><c r=\"A2\"><v>45873</v></c><c r=\"B2\"><v>123456</v></c><c r=\"C2\" t=\"inlineStr\"><is><t>PAGO CHEQUE</t></is></c>"
            + "<c r=\"E2\"><v>99.999</v></c><c r=\"G2\"><v>900</v></c></row>";
        // Movimientos is the second sheet, so the parser must find it by name; its relationship
        // target is absolute, while the first sheet's is relative.
        var xlsx = Xlsx("Otra", "Movimientos", hoja, "Fecha", "Referencia", "Concepto", "Cargo", "Abono", "Saldo");

        var r = EstadoCuentaParser.Parsear(xlsx);

        Assert.Equal("Inbursa xlsx", r.FormatoDetectado);
        var mov = Assert.Single(r.Movimientos);
        Assert.Equal(new DateTime(2025, 8, 4), mov.Fecha);
        Assert.Equal("123456", mov.NumeroMovimiento);
        // 99.999 rounds to 100.00, the number 123456 is read back as text, and PAGO CHEQUE marks
        // the movement as a cheque.
        Assert.Equal(100.00m, mov.Retiro);
        Assert.Null(mov.Deposito);
        Assert.True(mov.EsCheque);
        Assert.Equal(900m, mov.Saldo);
    }

    [Fact]
    public void Xlsx_sin_workbook_da_error_de_lectura()
    {
        using var ms = new MemoryStream();
        // The archive is disposed before ToArray so its entries get written to the stream, which
        // stays open through leaveOpen.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            using var w = new StreamWriter(zip.CreateEntry("otro.txt").Open());
            w.Write("x");
        }

        var r = EstadoCuentaParser.Parsear(ms.ToArray());

        Assert.False(r.EsValido);
        // The single error names the missing xl/workbook.xml entry.
        Assert.Contains("xl/workbook.xml", Assert.Single(r.Errores));
    }

    [Fact]
    public void Archivo_vacio_o_desconocido_da_error()
    {
        Assert.Equal("El archivo está vacío", Assert.Single(EstadoCuentaParser.Parsear(Array.Empty<byte>()).Errores));
        var r = EstadoCuentaParser.Parsear(Utf8("a,b,c\n1,2,3\n"));
        // A CSV with unknown headers is not guessed at; it fails with a single error.
        Assert.StartsWith("No se reconoció el formato", Assert.Single(r.Errores));
    }

    // Arma un xlsx mínimo: una primera hoja cualquiera y la hoja pedida con sus cadenas compartidas.
    private static byte[] Xlsx(string primeraHoja, string nombreHoja, string filas, params string[] compartidas)
    {
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string nsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            void Entrada(string ruta, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(ruta).Open());
                w.Write(xml);
            }

            Entrada("xl/workbook.xml", $"<workbook xmlns=\"{ns}\" xmlns:r=\"{nsR}\"><sheets>"
                + $"<sheet name=\"{primeraHoja}\" sheetId=\"1\" r:id=\"rId1\"/><sheet name=\"{nombreHoja}\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
            Entrada("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/><Relationship Id=\"rId2\" Target=\"/xl/worksheets/sheet2.xml\"/></Relationships>");
            // Shared strings are written in the given order, so cell values 0, 1, 2 and so on in
            // the rows index into them.
            Entrada("xl/sharedStrings.xml", $"<sst xmlns=\"{ns}\">" + string.Concat(compartidas.Select(s => $"<si><t>{s}</t></si>")) + "</sst>");
            Entrada("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData/></worksheet>");
            Entrada("xl/worksheets/sheet2.xml", $"<worksheet xmlns=\"{ns}\"><sheetData>{filas}</sheetData></worksheet>");
        }
        return ms.ToArray();
    }
}
