using Brimezo.Server;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace Brimezo.Tests.Server;

/// <summary>
/// The server as Program joins it (Startup), against the stand-ins that scripts/brimezo.sh servicios starts:
/// PostgreSQL behind the SQL Server stand-in (a database of its own for the tests), the MongoDB stand-in and
/// the outside-services stand-in.
/// </summary>
public sealed class ServidorFixture : WebApplicationFactory<Startup>
{
    private const string Base = "Server=127.0.0.1,5432;Database=brimezo_pruebas;User Id=postgres;TrustServerCertificate=True";

    public ServidorFixture()
    {
        Environment.SetEnvironmentVariable("BRIMEZO_MONGODB_CONNECTION_STRING", "mongodb://127.0.0.1:27017/?directConnection=true");
        Environment.SetEnvironmentVariable("BRIMEZO_MONGODB_DATABASE", "BrimezoPruebas");
    }

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:SqlConnection"] = Base,
            ["ConnectionStrings:Hangfire"] = Base,
            ["Serilog:DefaultConnection"] = Base,
        }));
}

[CollectionDefinition(Nombre)]
public sealed class ServidorCollection : ICollectionFixture<ServidorFixture>
{
    public const string Nombre = "Servidor";
}
