/*
 * Stand-in for the SQL Server host: turns a SQL Server connection string into an Npgsql one, creates
 * the database on first use (as a provisioned SQL Server database would already exist), and makes
 * Npgsql accept DateTime values of any Kind, as SQL Server's datetime2 does.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Npgsql;

namespace SqlServer.Stub;

internal static class Postgres
{
    [ModuleInitializer]
    internal static void Iniciar() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    // SQL Server options that have no PostgreSQL counterpart.
    private static readonly HashSet<string> sinEquivalente = new(StringComparer.OrdinalIgnoreCase)
    {
        "trustservercertificate", "encrypt", "multipleactiveresultsets", "integratedsecurity",
        "trusted_connection", "persistsecurityinfo", "connectretrycount", "connectretryinterval"
    };

    public static string Cadena(string connectionString)
    {
        ArgumentNullException.ThrowIfNull(connectionString);
        var origen = new DbConnectionStringBuilder { ConnectionString = connectionString };
        var destino = new NpgsqlConnectionStringBuilder();
        foreach (string clave in origen.Keys)
        {
            var valor = origen[clave]?.ToString();
            switch (clave.Replace(" ", "").ToLowerInvariant())
            {
                case "server":
                case "datasource":
                case "address":
                case "addr":
                case "networkaddress":
                    var host = valor.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? valor[4..] : valor;
                    var coma = host.IndexOf(',');
                    if (coma > 0)
                    {
                        destino.Port = int.Parse(host[(coma + 1)..]);
                        host = host[..coma];
                    }
                    destino.Host = host is "." or "(local)" or "localhost" ? "127.0.0.1" : host;
                    break;
                case "initialcatalog":
                case "database":
                    destino.Database = valor;
                    break;
                case "userid":
                case "uid":
                case "user":
                case "username":
                    destino.Username = valor;
                    break;
                case "password":
                case "pwd":
                    destino.Password = valor;
                    break;
                case "connecttimeout":
                case "connectiontimeout":
                case "timeout":
                    destino.Timeout = int.Parse(valor);
                    break;
                default:
                    if (!sinEquivalente.Contains(clave.Replace(" ", ""))) destino[clave] = valor;
                    break;
            }
        }
        // SQL Server names the duplicate key value in its message; PostgreSQL does so with error detail on.
        destino.IncludeErrorDetail = true;
        return destino.ConnectionString;
    }

    public static void Abrir(NpgsqlConnection conexion)
    {
        try { conexion.Open(); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InvalidCatalogName)
        {
            CrearBase(conexion.ConnectionString);
            conexion.Open();
        }
    }

    public static async Task AbrirAsync(NpgsqlConnection conexion, CancellationToken ct)
    {
        try { await conexion.OpenAsync(ct); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.InvalidCatalogName)
        {
            CrearBase(conexion.ConnectionString);
            await conexion.OpenAsync(ct);
        }
    }

    /// <summary>Creates the database when it does not exist; other failures are left to the caller's next open.</summary>
    public static void AsegurarBase(string cadenaPostgres)
    {
        try
        {
            using var conexion = new NpgsqlConnection(cadenaPostgres);
            Abrir(conexion);
        }
        catch (NpgsqlException) { }
    }

    private static void CrearBase(string cadenaPostgres)
    {
        var datos = new NpgsqlConnectionStringBuilder(cadenaPostgres);
        var admin = new NpgsqlConnectionStringBuilder(cadenaPostgres) { Database = "postgres", Pooling = false };
        using var conexion = new NpgsqlConnection(admin.ConnectionString);
        conexion.Open();
        using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{datos.Database.Replace("\"", "\"\"")}\"", conexion);
        try { cmd.ExecuteNonQuery(); }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.DuplicateDatabase) { }
    }
}
