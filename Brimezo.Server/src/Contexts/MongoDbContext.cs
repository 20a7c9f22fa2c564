/*
 * Gives access to the MongoDB collections that hold tax invoices, stored files and image
 * classifications. The URL, database name and client are resolved once per process through static
 * Lazy fields and shared by every instance. Each constructor call also makes sure the custom array
 * serializer is registered before any document is read. EnsureIndexes creates the lookup indexes
 * on the XML4 collection.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Brimezo.Server.Helpers;
using Brimezo.Server.Models.Ocr;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.CFDI4;

namespace Brimezo.Server.Contexts
{
    public class MongoDbContext
    {
        private readonly IMongoDatabase _mongoDatabase;
        /// <summary>
        /// Guards the one-time serializer registration, because the driver throws when a serializer
        /// for the same type is registered twice.
        /// </summary>
        private static bool _serializersRegistered = false;
        private static readonly object _lock = new();
        // Thread-safe lazy singletons - client pays connection cost only once
        private static readonly Lazy<MongoConfiguration> _configuration =
            new(ResolveConfiguration);
        /// <summary>
        /// Created on first use from the resolved configuration. If resolving throws, Lazy caches
        /// the exception, and every later instance rethrows it.
        /// </summary>
        private static readonly Lazy<IMongoClient> _client =
            new(CreateClient);

        public MongoDbContext()
        {
            // Runs before the database is touched, so collections taken from this instance decode
            // ComprobanteComplemento arrays with ComplementoArraySerializer.
            RegisterSerializers();

            var configuration = _configuration.Value;
            _mongoDatabase = _client.Value.GetDatabase(configuration.DatabaseName);
        }

        private static IMongoClient CreateClient()
        {
            return new MongoClient(_configuration.Value.Url);
        }

        private static MongoConfiguration ResolveConfiguration()
        {
            var url = Environment.GetEnvironmentVariable("BRIMEZO_MONGODB_CONNECTION_STRING");
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "mongodb://localhost:27017";
            }

            var mongoUrl = MongoUrl.Create(url);
            var databaseName = Environment.GetEnvironmentVariable("BRIMEZO_MONGODB_DATABASE");
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                databaseName = mongoUrl.DatabaseName ?? "BrimezoDev";
            }

            return new MongoConfiguration(mongoUrl, databaseName);
        }

        private sealed class MongoConfiguration
        {
            public MongoConfiguration(MongoUrl url, string databaseName)
            {
                Url = url;
                DatabaseName = databaseName;
            }

            public MongoUrl Url { get; }
            public string DatabaseName { get; }
        }

        private static void RegisterSerializers()
        {
            if (_serializersRegistered) return;
            lock (_lock)
            {
                // Checked again under the lock, so two threads that both pass the first check
                // still register only once.
                if (_serializersRegistered) return;

                BsonSerializer.RegisterSerializer(
                    typeof(ComprobanteComplemento[]),
                    new ComplementoArraySerializer());
                // Guids without their own attribute keep the representation the 2.x driver wrote
                // by default (the 3.x driver has none and refuses to serialize them).
                BsonSerializer.RegisterSerializer(new MongoDB.Bson.Serialization.Serializers.GuidSerializer(MongoDB.Bson.GuidRepresentation.CSharpLegacy));

                _serializersRegistered = true;
            }
        }

        public IMongoCollection<Brimezo.Shared.Models.CFDI33.Comprobante> XMLs
            => _mongoDatabase.GetCollection<Brimezo.Shared.Models.CFDI33.Comprobante>("XMLs");

        public IMongoCollection<Brimezo.Shared.Models.CFDI4.Comprobante> XML4
            => _mongoDatabase.GetCollection<Brimezo.Shared.Models.CFDI4.Comprobante>("XML4");

        public void EnsureIndexes()
        {
            var indexKeys = Builders<Brimezo.Shared.Models.CFDI4.Comprobante>.IndexKeys;

            // MongoDB treats creating an index with identical keys as a no-op, so this can run on
            // every start. The field paths are plain strings and must match the stored element
            // names.
            XML4.Indexes.CreateMany(new[]
            {
                new CreateIndexModel<Brimezo.Shared.Models.CFDI4.Comprobante>(
                    indexKeys.Ascending("Complemento.TimbreFiscalDigital.UUID")),
                new CreateIndexModel<Brimezo.Shared.Models.CFDI4.Comprobante>(
                    indexKeys.Ascending("Emisor.Rfc").Descending("Fecha")),
                new CreateIndexModel<Brimezo.Shared.Models.CFDI4.Comprobante>(
                    indexKeys.Ascending("Receptor.Rfc").Descending("Fecha"))
            });
        }

        public IMongoCollection<ArchivoMongo> Archivos => _mongoDatabase.GetCollection<ArchivoMongo>("Archivos");

        public IMongoCollection<AiImageClasificacion> AiImages => _mongoDatabase.GetCollection<AiImageClasificacion>("AI_Images");

        public IMongoCollection<ArchivoMongo> PDFXML => _mongoDatabase.GetCollection<ArchivoMongo>("PDF+XML");
    }
}
