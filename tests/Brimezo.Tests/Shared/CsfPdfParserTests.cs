/*
 * Tests for the parser that extracts taxpayer data from a PDF or from its text. Parse reads PDF
 * bytes, and ParseText takes text already split into lines by \n. Both yield the RFC, full name,
 * person type, regime code and address.
 */
using Brimezo.Shared.Helpers;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Brimezo.Tests.Shared;

public class CsfPdfParserTests
{
    // Arma un PDF de una página con un renglón de texto por entrada, de arriba hacia abajo.
    private static byte[] Pdf(params string[] renglones)
    {
        var builder = new PdfDocumentBuilder();
        var fuente = builder.AddStandard14Font(Standard14Font.Helvetica);
        var pagina = builder.AddPage(PageSize.Letter);
        // Rows start near the top of a Letter page and step down 14 points, so each string becomes
        // its own text line in reading order.
        var y = 740d;
        foreach (var renglon in renglones)
        {
            pagina.AddText(renglon, 9, new PdfPoint(30, y), fuente);
            y -= 14;
        }
        return builder.Build();
    }

    [Fact]
    public void Lee_persona_fisica_regimen_y_domicilio()
    {
        var pdf = Pdf(
            "RFC: PEJJ800101AB1 CURP: PEJJ800101HDFRNN09",
            "Nombre (s): JUAN CARLOS Primer Apellido: PEREZ Segundo Apellido: JIMENEZ",
            "Fecha inicio de operaciones: 01 DE ENERO DE 2020",
            "Codigo Postal: 06600 Tipo de Vialidad: CALLE Nombre de Vialidad: REFORMA Numero Exterior: 222",
            "Numero Interior: 5B Nombre de la Colonia: JUAREZ",
            "Regimenes:",
            "Regimen Fecha Inicio Fecha Fin",
            "Regimen Simplificado de Confianza 01/01/2022");

        var datos = CsfPdfParser.Parse(pdf);

        Assert.Equal("PEJJ800101AB1", datos.Rfc);
        // The name is joined from the given names and both surnames.
        Assert.Equal("JUAN CARLOS PEREZ JIMENEZ", datos.NombreCompleto);
        Assert.False(datos.PersonaMoral);
        Assert.Equal("626", datos.RegimenFiscalCodigo);
        // Postal code "06600" becomes the number 6600, and "5B" yields interior number 5, so
        // letters are dropped.
        Assert.Equal(6600, datos.Direccion!.CodigoPostal);
        Assert.Equal("REFORMA", datos.Direccion.Calle);
        Assert.Equal(5, datos.Direccion.NumeroInterior);
        Assert.Equal("JUAREZ", datos.Direccion.Colonia);
    }

    [Fact]
    public void Persona_moral_toma_la_razon_social_como_nombre()
    {
        var datos = CsfPdfParser.ParseText("RFC: ABC010101AB1\nDenominacion/Razon Social: COMERCIAL DEL NORTE SA DE CV\nRegimen Capital: SA DE CV");

        Assert.True(datos.PersonaMoral);
        Assert.Equal("COMERCIAL DEL NORTE SA DE CV", datos.NombreCompleto);
        // With no regime section in the text, the regime code stays null.
        Assert.Null(datos.RegimenFiscalCodigo);
    }

    [Fact]
    public void Entre_calle_y_y_calle_del_mismo_renglon_se_separan()
    {
        var datos = CsfPdfParser.ParseText("Entre Calle: INSURGENTES SUR Y Calle: AV REFORMA");

        Assert.Equal("INSURGENTES SUR", datos.Direccion!.EntreCalle);
        // The "Y Calle:" label inside the same line ends the EntreCalle value.
        Assert.Equal("AV REFORMA", datos.Direccion.YCalle);
    }

    [Fact]
    public void Sin_contenido_lanza_excepcion()
    {
        Assert.Throws<ArgumentException>(() => CsfPdfParser.Parse(Array.Empty<byte>()));
        // Empty bytes and a valid PDF without any text both throw ArgumentException.
        Assert.Throws<ArgumentException>(() => CsfPdfParser.Parse(Pdf()));
    }
}
