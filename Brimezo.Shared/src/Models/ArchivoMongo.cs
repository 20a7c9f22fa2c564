/*
 * File stored in MongoDB (collections Archivos and PDF+XML); ArchivoId is the document _id.
 * Thumbnail holds a reduced image for pictures and is left out of listings. OrigenCarga says where
 * the file came from ("whatsapp", ...) and Sha256 is the hex hash of its bytes.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Shared.Models
{
    public class ArchivoMongo
    {
        [BsonId]
        public Guid ArchivoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? NombreArchivo { get; set; }
        public byte[]? ArchivoEnBytes { get; set; }
        public byte[]? Thumbnail { get; set; }
        public DateTime? FechaDeSubida { get; set; }
        public string? OrigenCarga { get; set; }
        public string? Sha256 { get; set; }
    }
}
