/*
 * MongoDB document that records one vision-model call on an image: the image bytes, its media
 * type, the extraction result and the outcome fields. BsonIgnoreExtraElements lets stored
 * documents that carry fields this class lacks still deserialize. Id and Fecha are set when the
 * object is constructed, so a new record gets a fresh Guid key and a UTC timestamp unless they are
 * overwritten. Every Guid property is stored in the standard representation, and the nullable ones
 * stay null when unset. Resultado is kept as a raw BsonDocument, so its shape is whatever the
 * extraction step returned.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Brimezo.Server.Models.Ocr
{
    /// <summary>
    /// Registro de cada llamada al LLM de visión para clasificar+extraer una imagen.
    /// Mismo patrón que <see cref="AiPdfClasificacion"/> pero para imágenes.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class AiImageClasificacion
    {
        /// <summary>Id propio del registro (Guid generado por el server al guardar) — clave primaria en Mongo.</summary>
        [BsonId]
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>Bytes de la imagen que se mandó al modelo.</summary>
        public byte[] Imagen { get; set; }

        /// <summary>MIME real de la imagen (image/jpeg, image/png, image/webp, image/gif).</summary>
        public string MediaType { get; set; }

        /// <summary>Documento devuelto por la IA del paso de extracción (proveedor de carrier + parches). Null si carrier o todos los parches fallaron.</summary>
        public BsonDocument Resultado { get; set; }

        /// <summary>Tipo de carrier detectado en el paso 1 (ej. "CFDI", "Generico"). Null si el paso 1 falló.</summary>
        public string Carrier { get; set; }

        /// <summary>Tipo de escenario detectado en el paso 2 (ej. "GasolineraImagen"); null si no aplica o no se detectó escenario.</summary>
        public string Kind { get; set; }

        /// <summary>True si AMBOS pasos se ejecutaron sin excepción y el proveedor giró las funciones correctamente.</summary>
        public bool Exitoso { get; set; }

        /// <summary>Mensaje de error si alguna IA falló o no se encontró proveedor.</summary>
        public string Error { get; set; }

        /// <summary>Usuario que disparó la llamada — null cuando es interno (CFDI ficticio).</summary>
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid? InquilinoId { get; set; }

        /// <summary>
        /// Plain string with no mapping attribute, stored as is next to the Guid InquilinoId;
        /// nothing in this class ties the two together.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>Quién origina la clasificación: "Usuario" o "CFDIFicticio" (Sesión H3).</summary>
        public string Origen { get; set; }

        /// <summary>Adjunto asociado (gastos varios). Vacío cuando aplica al CFDI ficticio (sesión H3 los splitea en múltiples CFDIs de salida).</summary>
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid? ArchivoId { get; set; }

        /// <summary>Etiqueta del flujo desde el que se disparó la clasificación: "GastosVarios" o "ImportarCfdi".</summary>
        public string Flujo { get; set; }

        /// <summary>SolicitudId compartido entre archivos del mismo batch (multi-archivo de GastosVarios).</summary>
        [BsonGuidRepresentation(MongoDB.Bson.GuidRepresentation.Standard)]
        public Guid? SolicitudId { get; set; }

        /// <summary>Número de intento dentro del mismo flujo y archivo. Default 1.</summary>
        public int Intento { get; set; }

        /// <summary>Timestamp del registro en UTC.</summary>
        [BsonDateTimeOptions(Kind = DateTimeKind.Utc)]
        public DateTime Fecha { get; set; } = DateTime.UtcNow;
    }
}
