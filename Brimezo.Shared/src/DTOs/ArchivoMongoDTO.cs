/*
 * Describes a stored file record; the BsonId attribute maps ArchivoId to the MongoDB document _id.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Shared.DTOs;

public class ArchivoMongoDTO
{
    [BsonId]
    public Guid ArchivoId { get; set; }

    public Guid InquilinoId { get; set; }
    public string NombreArchivo { get; set; }
    public DateTime? FechaDeSubida { get; set; }
}
