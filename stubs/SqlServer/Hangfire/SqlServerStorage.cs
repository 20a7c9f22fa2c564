/*
 * Stand-in for Hangfire.SqlServer: UseSqlServerStorage keeps Hangfire's jobs in the PostgreSQL
 * database that stands in for SQL Server, through Hangfire.PostgreSql (schema "hangfire").
 */
using Hangfire.PostgreSql;
using Hangfire.SqlServer;
using SqlServer.Stub;

namespace Hangfire
{
    public static class SqlServerStorageExtensions
    {
        public static IGlobalConfiguration<PostgreSqlStorage> UseSqlServerStorage(this IGlobalConfiguration configuration,
            string nameOrConnectionString, SqlServerStorageOptions options)
        {
            var cadena = Postgres.Cadena(nameOrConnectionString);
            Postgres.AsegurarBase(cadena);
            return configuration.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(cadena),
                new PostgreSqlStorageOptions { PrepareSchemaIfNecessary = options.PrepareSchemaIfNecessary });
        }
    }
}

namespace Hangfire.SqlServer
{
    public class SqlServerStorageOptions
    {
        public bool PrepareSchemaIfNecessary { get; set; } = true;
    }
}
