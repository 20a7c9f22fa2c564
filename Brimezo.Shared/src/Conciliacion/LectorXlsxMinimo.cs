/*
 * Reads one worksheet out of an XLSX byte array into rows of cells placed at their real column
 * positions. EsXlsx is a cheap signature check a caller can run first. LeerHoja opens the ZIP and
 * finds the sheet's path through workbook.xml and its relationships file. It loads the
 * shared-string list once, then walks every row, turning each cell into a CeldaXlsx through
 * LeerCelda and padding skipped columns with the help of IndiceColumna. A missing workbook, a
 * workbook with no sheets, or a missing sheet part raises InvalidDataException; other missing
 * parts fall back to defaults.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Brimezo.Shared.Conciliacion;

/// <summary>
/// Lector mínimo de archivos XLSX: abre el ZIP, lee workbook.xml para
/// ubicar la hoja por nombre, carga sharedStrings.xml y devuelve las
/// celdas como texto parecido a una fila de CSV, emparejado por
/// posición de columna. No preserva formato de celda ni fórmulas: todo
/// queda como texto o número, igual que un renglón de CSV.
///
/// No reconoce estilos de fecha: una columna Fecha en XLSX viene como
/// número serial (días desde 1900-01-01), así que convertirla a texto
/// quita la forma de distinguirla. Este lector deja el serial como está
/// y el parser correspondiente lo convierte a fecha cuando detecta que
/// la celda es numérica y pertenece a una columna de fecha. El resto de
/// las columnas no cambia.
/// </summary>
internal static class LectorXlsxMinimo
{
    // Última columna que admite el formato SpreadsheetML ("XFD").
    private const int MaximoColumnasXlsx = 16384;

    /// <summary>
    /// Null input returns false, and so does any array of five bytes or fewer, since Length &gt; 4
    /// is required. Only the four-byte signature is checked, so any ZIP passes and a later step
    /// decides whether it really is a workbook.
    /// </summary>
    internal static bool EsXlsx(byte[] contenido)
    {
        // Un archivo .xlsx es un ZIP; empieza con la firma "PK\x03\x04".
        return contenido is not null && contenido.Length > 4
            && contenido[0] == 0x50 && contenido[1] == 0x4B
            && contenido[2] == 0x03 && contenido[3] == 0x04;
    }

    /// <summary>
    /// Lee la hoja indicada (o la primera si <paramref name="nombrePreferido"/>
    /// es null o no existe) y devuelve sus renglones. Cada renglón es la
    /// lista de celdas, con posiciones correspondientes a la columna real
    /// de la celda (letra A, B, ... mapeada a índice).
    /// </summary>
    internal static List<List<CeldaXlsx>> LeerHoja(byte[] contenido, string? nombrePreferido)
    {
        using var ms = new MemoryStream(contenido);
        // If the bytes passed the signature check but are not a readable ZIP, the ZipArchive
        // constructor throws before any workbook check runs.
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);

        // Three namespaces are needed: one for the main spreadsheet elements, one for the r:id
        // attribute on each sheet element, and one for the package relationships file.
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace nsRelAttr = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace nsRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        // workbook.xml y su relación con la hoja dentro del ZIP.
        XDocument? workbook = LeerXml(zip, "xl/workbook.xml");
        if (workbook is null)
        {
            throw new InvalidDataException("El archivo no es un xlsx válido (falta xl/workbook.xml)");
        }

        XDocument? rels = LeerXml(zip, "xl/_rels/workbook.xml.rels");
        // Maps each relationship Id to its Target path. A missing rels file yields an empty map,
        // which sends every sheet to the default path below. Duplicate Ids make ToDictionary
        // throw.
        var relaciones = rels?.Root?.Elements(nsRel + "Relationship")
            .ToDictionary(x => (string)x.Attribute("Id")!, x => (string)x.Attribute("Target")!) ?? new();

        var hojas = workbook.Root?.Element(ns + "sheets")?.Elements(ns + "sheet")
            .Select(x => new { Nombre = (string)x.Attribute("name")!, RelId = (string?)x.Attribute(nsRelAttr + "id") })
            .ToList();
        if (hojas is null || hojas.Count == 0)
        {
            throw new InvalidDataException("El xlsx no contiene hojas");
        }

        // Sin nombre preferido, o si no existe la hoja pedida, se usa la
        // primera del libro: el comportamiento habitual cuando el archivo
        // tiene una sola hoja o cuando cambia el nombre que trae el reporte.
        string preferidoNormalizado = ParseoComun.NormalizarEncabezado(nombrePreferido);
        // Both sides go through NormalizarEncabezado, so accents, case, dots and surrounding
        // spaces are ignored when matching the sheet name.
        var hoja = hojas.FirstOrDefault(h => ParseoComun.NormalizarEncabezado(h.Nombre) == preferidoNormalizado) ?? hojas[0];

        // A sheet without an r:id, or whose id has no relationship, is looked for at the default
        // sheet1 path.
        string? rutaHoja = hoja.RelId is not null && relaciones.TryGetValue(hoja.RelId, out var target)
            ? target
            : "worksheets/sheet1.xml";
        // Relationship targets are relative to xl/ unless they start with a slash. For example,
        // "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml", and
        // "/xl/worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
        string rutaHojaCompleta = rutaHoja.StartsWith("/") ? rutaHoja.TrimStart('/') : "xl/" + rutaHoja;

        // sharedStrings.xml: catálogo de cadenas que las celdas referencian por índice.
        XDocument? sharedStrings = LeerXml(zip, "xl/sharedStrings.xml");
        // Each si entry is joined from all of its t descendants, so a rich-text string split into
        // runs comes back as one string. Without the file the list is empty, and every "s" cell
        // then reads as an empty cell.
        List<string> compartidos = sharedStrings?.Root?.Elements(ns + "si")
            .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => (string)t)))
            .ToList() ?? new List<string>();

        XDocument? sheet = LeerXml(zip, rutaHojaCompleta)
            ?? throw new InvalidDataException($"No se encontró la hoja \"{hoja.Nombre}\" dentro del xlsx");

        var renglones = new List<List<CeldaXlsx>>();
        // Only rows present in the XML are returned, and the row's r attribute is not read.
        // Skipped rows are therefore not padded, and the list index is not the sheet's row number.
        foreach (var renglon in sheet.Root?.Element(ns + "sheetData")?.Elements(ns + "row") ?? Enumerable.Empty<XElement>())
        {
            var celdas = new List<CeldaXlsx>();
            foreach (var celda in renglon.Elements(ns + "c"))
            {
                // La columna de la celda ("B", "AA", ...) convertida a índice
                // base 0; las columnas omitidas en el XML se rellenan con
                // celdas vacías para que las posiciones coincidan con las
                // columnas reales y el parser de encabezados pueda mapearlo
                // igual que a un CSV.
                int destino = IndiceColumna((string?)celda.Attribute("r"), celdas.Count);
                // Example: if the first cell in a row is C5, destino is 2, so two empty cells are
                // added and the real cell lands at index 2.
                while (celdas.Count < destino)
                {
                    celdas.Add(new CeldaXlsx());
                }

                celdas.Add(LeerCelda(celda, ns, compartidos));
            }

            renglones.Add(celdas);
        }

        return renglones;
    }

    // Devuelve el XML de la entrada indicada del ZIP, o null si no existe.
    private static XDocument? LeerXml(ZipArchive zip, string ruta)
    {
        // A missing part returns null. A part that exists but holds malformed XML makes
        // XDocument.Load throw.
        var entrada = zip.GetEntry(ruta);
        if (entrada is null)
        {
            return null;
        }

        using var stream = entrada.Open();
        return XDocument.Load(stream);
    }

    private static CeldaXlsx LeerCelda(XElement celda, XNamespace ns, List<string> compartidos)
    {
        string? tipo = (string?)celda.Attribute("t");
        string? valor = celda.Element(ns + "v")?.Value;

        switch (tipo)
        {
            case "s": // cadena compartida: índice hacia sharedStrings.xml
                {
                    // A non-numeric index or one outside the shared list gives an empty cell
                    // instead of throwing.
                    if (int.TryParse(valor, out int indice) && indice >= 0 && indice < compartidos.Count)
                    {
                        return new CeldaXlsx { Texto = compartidos[indice] };
                    }

                    return new CeldaXlsx();
                }
            case "inlineStr": // cadena escrita directamente en la celda
                {
                    var inline = celda.Element(ns + "is");
                    string texto = string.Concat(inline?.Descendants(ns + "t").Select(t => (string)t) ?? Enumerable.Empty<string>());
                    return new CeldaXlsx { Texto = texto };
                }
            case "str": // resultado de fórmula que devolvió texto
                return new CeldaXlsx { Texto = valor };
            case "b":
                return new CeldaXlsx { Texto = valor == "1" ? "true" : "false" };
            default:
                // This branch handles cells with no t attribute, explicit "n" cells, and any other
                // type such as error cells.
                if (string.IsNullOrEmpty(valor))
                {
                    return new CeldaXlsx();
                }

                // Sin tipo explícito: suele ser un número (int, real o resultado de
                // fórmula sin tipo "str"). Se conserva el número para que el parser
                // pueda reconocer columnas de fecha (serial) y monto sin tener que
                // re-parsear texto, que en Excel pierde precisión y formato.
                if (double.TryParse(valor, NumberStyles.Float, CultureInfo.InvariantCulture, out double numero))
                {
                    // Both fields are set, so callers can read the raw number or fall back to the
                    // original text.
                    return new CeldaXlsx { Numero = numero, Texto = valor };
                }

                // A non-numeric value, such as an error cell's text, keeps only its text and
                // leaves Numero unset.
                return new CeldaXlsx { Texto = valor };
        }
    }

    // "B" -> 1 (base 0), "AA" -> 26, etc. Si la referencia falta o no es
    // válida, se usa la posición actual como fallback seguro (las celdas
    // en el XML normalmente vienen en orden y completas).
    private static int IndiceColumna(string? referencia, int posicionActual)
    {
        if (string.IsNullOrEmpty(referencia))
        {
            return posicionActual;
        }

        int columna = 0;
        foreach (char c in referencia)
        {
            // The loop stops at the first character that is not an uppercase letter, so the digits
            // in "AA12" end it. A lowercase reference stops at once and uses the fallback.
            if (c < 'A' || c > 'Z')
            {
                break;
            }

            columna = columna * 26 + (c - 'A' + 1);
            // Letters past XFD, such as "XFE" = 16385, fall back to the current position instead
            // of padding thousands of empty cells.
            if (columna > MaximoColumnasXlsx)
            {
                return posicionActual;
            }
        }

        return columna > 0 ? columna - 1 : posicionActual;
    }
}
