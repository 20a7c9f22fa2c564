/*
 * Records one file uploaded for a client, keeping its document type, original name and content
 * type, plus an ArchivoId that references the stored file.
 */
namespace Brimezo.Shared.Models.ClienteModel;

public class ClienteDocumento
{
    public Guid ClienteDocumentoId { get; set; }
    public Guid ClienteId { get; set; }
    public Guid InquilinoId { get; set; }
    public TipoDocumentoCliente Tipo { get; set; }
    public string NombreArchivo { get; set; }
    public string ContentType { get; set; }
    public Guid ArchivoId { get; set; }
    public DateTime FechaDeSubida { get; set; }

    public virtual Cliente? Cliente { get; set; }
}
