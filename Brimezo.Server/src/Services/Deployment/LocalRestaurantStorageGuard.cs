using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Brimezo.Server.Services.Deployment;

/// <summary>
/// Antes de sembrar un piloto local, el destino MongoDB (el mismo que usa
/// <c>MongoDbContext</c>: BRIMEZO_MONGODB_CONNECTION_STRING y BRIMEZO_MONGODB_DATABASE) debe
/// estar vacío; nunca se escribe sobre datos existentes.
/// </summary>
public static class LocalRestaurantStorageGuard
{
    public static async Task RequireEmptyMongoAsync(IConfiguration configuration)
    {
        var url = configuration["BRIMEZO_MONGODB_CONNECTION_STRING"];
        if (string.IsNullOrWhiteSpace(url)) url = "mongodb://localhost:27017";
        var mongoUrl = MongoUrl.Create(url);
        var databaseName = configuration["BRIMEZO_MONGODB_DATABASE"];
        if (string.IsNullOrWhiteSpace(databaseName)) databaseName = mongoUrl.DatabaseName ?? "BrimezoDev";

        var database = new MongoClient(mongoUrl).GetDatabase(databaseName);
        using var nombres = await database.ListCollectionNamesAsync();
        foreach (var nombre in await nombres.ToListAsync())
        {
            var documentos = await database.GetCollection<BsonDocument>(nombre)
                .CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty, new CountOptions { Limit = 1 });
            if (documentos > 0)
                throw new InvalidOperationException("The local MongoDB target already holds data.");
        }
    }
}
