/*
 * MongoDB serializer for Comprobante.Complemento. Documents saved when the complement was a single
 * object hold a document instead of an array; both read back as an array, and writing always
 * produces an array.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Brimezo.Shared.Models.CFDI4
{
    public class ComplementoArraySerializer : SerializerBase<ComprobanteComplemento[]>, IBsonArraySerializer
    {
        // Para que los filtros LINQ sobre Complemento (x.Complemento.FirstOrDefault()...) se traduzcan.
        public bool TryGetItemSerializationInfo(out BsonSerializationInfo serializationInfo)
        {
            serializationInfo = new BsonSerializationInfo(null, BsonSerializer.LookupSerializer<ComprobanteComplemento>(), typeof(ComprobanteComplemento));
            return true;
        }

        public override ComprobanteComplemento[] Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            var reader = context.Reader;
            switch (reader.GetCurrentBsonType())
            {
                case BsonType.Null:
                    reader.ReadNull();
                    return null!;
                case BsonType.Document:
                    return new[] { BsonSerializer.Deserialize<ComprobanteComplemento>(reader) };
                default:
                    var lista = new List<ComprobanteComplemento>();
                    reader.ReadStartArray();
                    while (reader.ReadBsonType() != BsonType.EndOfDocument)
                        lista.Add(BsonSerializer.Deserialize<ComprobanteComplemento>(reader));
                    reader.ReadEndArray();
                    return lista.ToArray();
            }
        }

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, ComprobanteComplemento[] value)
        {
            var writer = context.Writer;
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartArray();
            foreach (var complemento in value)
                BsonSerializer.Serialize(writer, complemento);
            writer.WriteEndArray();
        }
    }
}
