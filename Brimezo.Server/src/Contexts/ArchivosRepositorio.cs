/*
 * Saves uploaded invoice XML for a tenant. The text is cleaned of invalid XML characters, and the
 * namespace of the first prefixed element picks the 4.0 or 3.3 model. The XML and a rendered PDF
 * are stored as tenant file records, and the parsed invoice goes to its own MongoDB collection.
 * The 4.0 path also passes payment invoices to the payment-relation service, while the 3.3 path
 * checks the invoice service and the 3.3 collection before storing and then asks the service to
 * generate an order. Static helpers store, fetch, list and delete file records, and a separate EF
 * Core context exposes keyless attendance records.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using Brimezo.Server.Helpers;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Server.Reportes;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI33;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Brimezo.Server.Contexts;

public class ArchivosRepositorio
{
    /// <summary>
    /// Used only on the 3.3 path, to check whether an invoice is already known and to generate its
    /// order.
    /// </summary>
    private readonly ICFDIService cfdi;
    /// <summary>
    /// Used only for 4.0 payment invoices, and the call is null-conditional, so a null service
    /// skips the relation update.
    /// </summary>
    private readonly ICFDIPagoRelacionService pagoRelaciones;
    /// <summary>
    /// Optional, and every logging call is null-conditional.
    /// </summary>
    private readonly ILogger? logger;

    public ArchivosRepositorio(ICFDIService cfdi, ICFDIPagoRelacionService pagoRelaciones, ILogger? logger = null)
    {
        this.cfdi = cfdi;
        this.pagoRelaciones = pagoRelaciones;
        this.logger = logger;
    }

    /// <summary>
    /// Shared static context used by GuardarMemoryStream and by UploadXML's duplicate checks, while
    /// the other helpers open a context of their own.
    /// </summary>
    private static MongoDbContext mongo = new MongoDbContext();

    /// <summary>
    /// Stores all bytes of the stream as a new record in Archivos under a fresh random id, with the
    /// upload time shifted back six hours, and returns that id.
    /// </summary>
    public static Guid GuardarMemoryStream(MemoryStream ms, string NombreArchivo, Guid InquilinoId)
    {
        ms.Position = 0;


        Guid id = Guid.NewGuid();
        ArchivoMongo archv = new ArchivoMongo()
        {
            ArchivoId = id,
            NombreArchivo = NombreArchivo,
            InquilinoId = InquilinoId,
            ArchivoEnBytes = ms.ToArray(),
            FechaDeSubida = DateTime.Now.AddHours(-6)
        };
        mongo.Archivos.InsertOne(archv);
        return id;
    }


    /// <summary>
    /// Returns the id of a saved file record, or Guid.Empty when the 3.3 collection ends up with no
    /// invoice for this UUID.
    /// </summary>
    public Guid UploadXML(MemoryStream ms, Guid InquilinoId, string comentario = "", byte[]? logoBytes = null)
    {
        ms.Position = 0;
        string cadena = string.Empty;
        Guid Id;
        XmlDocument xdoc = new XmlDocument();
        // The raw bytes are always decoded as UTF-8, whatever encoding the XML declares.
        var xmlstring = System.Text.Encoding.UTF8.GetString(ms.ToArray());

        // Parsing and deserializing both read this cleaned string, but the XML file stored later
        // comes from the original stream bytes.
        xmlstring = RemoverCaracteres.RemoverCaracteresInvalidosXml(xmlstring);

        ms.Position=0;
        XmlReaderSettings settings = new XmlReaderSettings();
        settings.Async = true;
        XmlReader reader = XmlReader.Create(new StringReader(xmlstring), settings);
        string version = "";
        // Stops at the first start element that has a prefix and takes its namespace as the
        // version. For example, a root element with the cfdi prefix and the version 4 namespace
        // selects the 4.0 model. With no prefixed element, version stays empty and the 3.3 path
        // runs.
        while (reader.Read())
        {
            if (reader.IsStartElement())
            {
                if (reader.Prefix != string.Empty)
                {
                    version = reader.NamespaceURI;
                    break;
                }
            }

        }
        if (version == "http://www.sat.gob.mx/cfd/4")
        {
            var Comprobante = DeserealizeDocument<Shared.Models.CFDI4.Comprobante>(xmlstring);

            // The stamp UUID of the first complement becomes the id and the base of both file
            // names, for example the UUID followed by ".xml" or ".pdf".
            Id = Guid.Parse(Comprobante.Complemento.FirstOrDefault().TimbreFiscalDigital.UUID);
            ms.Position = 0;
            var x = GuardarMemoryStream(ms, Id.ToString() + ".xml", InquilinoId);
            // Renders the PDF from the parsed model with an empty second argument, the caller's
            // comment and the optional logo.
            var pdf = ComprobanteAPDF.ConvertCFDi4(Comprobante, "", comentario, logoBytes);
            GuardarArchivo(pdf, Id.ToString() + ".pdf", InquilinoId);

            MongoDbContext mongo = new MongoDbContext();
            mongo.XML4.InsertOne(Comprobante);

            // Si es un CFDI de pagos, registramos sus relaciones en la coleccion aparte.
            if (string.Equals(Comprobante.TipoDeComprobante, "P", StringComparison.OrdinalIgnoreCase))
            {
                // A failure here is logged as a warning and swallowed, so the XML, PDF and stored
                // invoice already saved stay in place.
                try
                {
                    pagoRelaciones?.UpsertFromPagoComprobante(Comprobante);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "No se pudieron actualizar las relaciones del CFDI de pago {CfdiId} para el inquilino {InquilinoId}", Id, InquilinoId);
                }
            }

            return x;


        }

        // Any namespace other than the 4.0 one is read with the 3.3 model.
        var documento = DeserealizeDocument<Shared.Models.CFDI33.Comprobante>(xmlstring);
        // Guid.Parse throws a FormatException when the stamp UUID is not in GUID format.
        Id = Guid.Parse(documento.Complemento.TimbreFiscalDigital.UUID);
        switch (documento.TipoDeComprobante)
        {
            case c_TipoDeComprobante.I:
                break;
            case c_TipoDeComprobante.E:
                break;
            case c_TipoDeComprobante.T:
                break;
            case c_TipoDeComprobante.N:
                break;
            case c_TipoDeComprobante.P:
                break;
            default:
                break;
        }

        // When the invoice service already knows this id, this block stores nothing and only
        // writes a debug log.
        if (cfdi.Exists(Id))
        {
            logger?.LogDebug("El CFDI {CfdiId} ya existe; se omitio la generacion de metadatos duplicados", Id);
        }
        else
        {
            // Matches on the lowercased UUID text containing Id.ToString(), which is the lowercase
            // hyphenated form. A hit skips storing files, but GenerateOrder below still runs.
            bool ExisteAidi = mongo.XMLs.Find(x => x.Complemento.TimbreFiscalDigital.UUID.ToLower().Contains(Id.ToString())).Any();
            if (ExisteAidi)
            {
            }
            else
            {

                ms.Position = 0;
                var x = GuardarMemoryStream(ms, Id.ToString() + ".xml", InquilinoId);
                var pdf = ComprobanteAPDF.ConvertCFDi(documento, "", comentario, logoBytes);
                GuardarArchivo(pdf, Id.ToString() + ".pdf", InquilinoId);
                MongoDbContext mongo = new MongoDbContext();
                mongo.XMLs.InsertOne(documento);

            }

            // Runs for every id the service did not know, after any insert above.
            cfdi.GenerateOrder(Id);

        }

        // Decides the return value: the XML file id when the 3.3 collection holds this UUID,
        // otherwise Guid.Empty.
        bool Existe = mongo.XMLs.Find(x => x.Complemento.TimbreFiscalDigital.UUID.ToLower().Contains(Id.ToString())).Any();

        if (Existe)
        {
            string nombreXml = Id.ToString() + ".xml";
            var archivoXml = mongo.Archivos.Find(a => a.NombreArchivo == nombreXml && a.InquilinoId == InquilinoId).FirstOrDefault();
            if (archivoXml != null)
                return archivoXml.ArchivoId;
            ms.Position = 0;
            var x = GuardarMemoryStream(ms, Id.ToString() + ".xml", InquilinoId);
            var pdf = ComprobanteAPDF.ConvertCFDi(documento, "", comentario, logoBytes);
            GuardarArchivo(pdf, Id.ToString() + ".pdf", InquilinoId);
            return x;
        }
        else
            return Guid.Empty;
    }

    /// <summary>
    /// Same record shape as GuardarMemoryStream, built from a byte array and stored through a new
    /// context.
    /// </summary>
    public static Guid GuardarArchivo(byte[] Bytes, string NombreArchivo, Guid InquilinoId)
    {
        MongoDbContext mongo = new MongoDbContext();
        Guid id = Guid.NewGuid();
        ArchivoMongo archv = new ArchivoMongo()
        {
            ArchivoId = id,
            NombreArchivo = NombreArchivo,
            InquilinoId = InquilinoId,
            ArchivoEnBytes = Bytes,
            FechaDeSubida = DateTime.Now.AddHours(-6)
        };
        mongo.Archivos.InsertOne(archv);
        return id;
    }
    /// <summary>
    /// Writes to PDFXML instead of Archivos, so ObtenerArchivo, ObtenerArchivoPorNombre and
    /// GenerarZIP never return these records.
    /// </summary>
    public static Guid GuardarArchivoXMLoPDF(byte[] Bytes, string NombreArchivo, Guid InquilinoId)
    {
        MongoDbContext mongo = new MongoDbContext();
        Guid id = Guid.NewGuid();
        ArchivoMongo archv = new ArchivoMongo()
        {
            ArchivoId = id,
            NombreArchivo = NombreArchivo,
            InquilinoId = InquilinoId,
            ArchivoEnBytes = Bytes,
            FechaDeSubida = DateTime.Now.AddHours(-6)
        };
        mongo.PDFXML.InsertOne(archv);
        return id;
    }
    /// <summary>
    /// Same as GuardarArchivo, with a thumbnail stored alongside the bytes.
    /// </summary>
    public static Guid GuardarImagen(byte[] Bytes, string NombreArchivo, Guid InquilinoId, byte[] thumb)
    {
        MongoDbContext mongo = new MongoDbContext();
        Guid id = Guid.NewGuid();
        ArchivoMongo archv = new ArchivoMongo()
        {
            ArchivoId = id,
            NombreArchivo = NombreArchivo,
            InquilinoId = InquilinoId,
            ArchivoEnBytes = Bytes,
            FechaDeSubida = DateTime.Now.AddHours(-6),
            Thumbnail = thumb
        };
        mongo.Archivos.InsertOne(archv);
        return id;
    }
    /// <summary>
    /// Returns null when no record in Archivos has this id.
    /// </summary>
    public static ArchivoMongo ObtenerArchivo(Guid id)
    {
        MongoDbContext mongo = new MongoDbContext();
        return mongo.Archivos.Find(x => x.ArchivoId == id).FirstOrDefault();
    }
    /// <summary>
    /// Matches by file name alone, across all tenants, and deletes only the first matching record.
    /// It returns 0 whether or not anything was deleted.
    /// </summary>
    public static int EliminarArchivo(ArchivoMongo archivoAEliminar)
    {
        MongoDbContext mongo = new MongoDbContext();
        var archivo = mongo.Archivos.Find(x => x.NombreArchivo == archivoAEliminar.NombreArchivo).FirstOrDefault();
        if (archivo != null)
        {
            mongo.Archivos.DeleteOne(a => a.ArchivoId == archivo.ArchivoId);
        }

        return 0;

    }

    /// <summary>
    /// Besides the file record, removes the 3.3 invoice whose UUID equals the file name without its
    /// extension. For example, a file named after a UUID with ".pdf" removes the invoice with that
    /// UUID.
    /// </summary>
    public static int EliminarArchivoPorId(Guid IdArchivo)
    {
        MongoDbContext mongo = new MongoDbContext();
        var archivo = mongo.Archivos.Find(x => x.ArchivoId == IdArchivo).FirstOrDefault();
        if (archivo != null)
        {
            mongo.Archivos.DeleteOne(a => a.ArchivoId == archivo.ArchivoId);

            string extension = Path.GetExtension(archivo.NombreArchivo);
            // When the name has no extension, the extension is empty and the whole name is used.
            string nombrearchivosinextension = archivo.NombreArchivo.Substring(0, archivo.NombreArchivo.Length - extension.Length);
            mongo.XMLs.DeleteOne(x => x.Complemento.TimbreFiscalDigital.UUID == nombrearchivosinextension);
        }

        return 0;
    }

    public static ArchivoMongo ObtenerArchivoPorNombre(string nombre)
    {
        MongoDbContext mongo = new MongoDbContext();
        return mongo.Archivos.Find(x => x.NombreArchivo == nombre).FirstOrDefault();
    }

    /// <summary>
    /// An unknown id leaves Archivo null, and reading its bytes then throws.
    /// </summary>
    public static MemoryStream ObtenerMemoryStream(Guid id)
    {
        MongoDbContext mongo = new MongoDbContext();
        var Archivo = mongo.Archivos.Find(x => x.ArchivoId == id).FirstOrDefault();
        return new MemoryStream(Archivo.ArchivoEnBytes);
    }

    /// <summary>
    /// Only returns every Archivos record for the tenant, and builds no archive itself.
    /// </summary>
    public static List<ArchivoMongo> GenerarZIP(Guid inquilino)
    {
        MongoDbContext mongo = new MongoDbContext();
        return mongo.Archivos.Find(x => x.InquilinoId == inquilino).ToList();
    }

    public static Guid GuardarCFDI33(string xml)
    {
        var comprobante = DeserealizeDocument<Brimezo.Shared.Models.CFDI33.Comprobante>(xml);
        return Guid.Empty;
    }


    /// <summary>
    /// Any failure is rethrown as a plain Exception that carries only the message, so the original
    /// exception type and inner details are lost. Both readers are closed in finally.
    /// </summary>
    public static T DeserealizeDocument<T>(string xml)
    {
        System.IO.StringReader reader = null;
        XmlTextReader xmlReader = null;

        try
        {
            XmlSerializer ser = new XmlSerializer(typeof(T));
            reader = new System.IO.StringReader(xml);
            xmlReader = new System.Xml.XmlTextReader(reader);
            return (T)ser.Deserialize(xmlReader);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
        finally
        {
            if (reader != null) { reader.Close(); }
            if (xmlReader != null) { xmlReader.Close(); }
        }
    }
}

/// <summary>
/// Entity Framework context for staff attendance records, configured through injected options.
/// </summary>
public class AsistenciaCarpinteriaDB : DbContext
{
    public AsistenciaCarpinteriaDB(DbContextOptions<AsistenciaCarpinteriaDB> options)
       : base(options)
    {

    }

    public DbSet<Shared.Models.Nomina.AttendanceRecordInfo> AttendanceRecordInfo { get; set; }


    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Keyless, so EF can query these records but cannot track, update or delete them by key.
        modelBuilder.Entity<Shared.Models.Nomina.AttendanceRecordInfo>().HasNoKey();
    }
}
