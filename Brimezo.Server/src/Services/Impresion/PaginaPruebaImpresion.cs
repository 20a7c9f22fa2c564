using System.Globalization;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Página de prueba que se manda a una impresora de un agente: dice a qué empresa, agente, equipo
/// e impresora se envió, quién la pidió y cuándo (UTC).
/// </summary>
public static class PaginaPruebaImpresion
{
    public static byte[] Generar(string? empresa, string agente, string? equipo, string? impresora,
        string? operador, DateTime fechaUtc)
    {
        using var salida = new MemoryStream();
        var documento = new Document(PageSize.A4, 50, 50, 60, 60);
        PdfWriter.GetInstance(documento, salida);
        documento.Open();

        var titulo = new Font(Font.HELVETICA, 18, Font.BOLD);
        var texto = new Font(Font.HELVETICA, 11, Font.NORMAL);
        documento.Add(new Paragraph("Página de prueba de impresión", titulo) { SpacingAfter = 18 });
        foreach (var (etiqueta, valor) in new[]
        {
            ("Empresa", empresa),
            ("Agente", agente),
            ("Equipo", equipo),
            ("Impresora", string.IsNullOrWhiteSpace(impresora) ? "Predeterminada del equipo" : impresora),
            ("Solicitada por", operador),
            ("Fecha (UTC)", fechaUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        })
        {
            documento.Add(new Paragraph($"{etiqueta}: {(string.IsNullOrWhiteSpace(valor) ? "—" : valor)}", texto));
        }
        documento.Close();
        return salida.ToArray();
    }
}
